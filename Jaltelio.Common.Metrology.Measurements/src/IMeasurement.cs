/*
 * Contract of a measurement driven by records. It covers start and stop requests, record input
 * through AddData, intermediate requests signalled by OnActionStateHasChanged, and result getters
 * for short-term, intermediate and final spans. It is disposable, and BaseMeasurement implements
 * it.
 */
using System;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Metrology.Measurements.Consts;

namespace Jaltelio.Common.Metrology.Measurements
{
    public interface IMeasurement : IDisposable
    {
        event System.EventHandler OnActionStateHasChanged;
        
        /// <summary>
        /// In BaseMeasurement this returns the record type, not the object's runtime type.
        /// </summary>
        Type GetType();
        int GetChannel();

        MeasurementStates MeasurementState { get; set; }
        MeasurementDirection FlowDirectionforCalculatingVol { get; set; }

        void Clear();

        void AddData(IMeasurementRecord record);
        MeasurementStates GetMeasurementState();

        void StartMeasurement();

        void StopMeasurement();

        MeasurementResults GetShortTermMeasurementResult(double? refVolumeCm = null, double? refTimeS = null);
        MeasurementResults GetIntermediateMeasurementResult(double? refVolumeCm = null, double? refTimeS = null);
        MeasurementResults GetFinalMeasurementResult(double? refVolumeCm, double? refTimeS = null);

        void RequestIntermediateRecord();


    }
}
