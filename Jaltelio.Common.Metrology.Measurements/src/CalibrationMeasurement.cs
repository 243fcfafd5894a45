/*
 * Derives calibration factors from a finished measurement. It scales the final result's
 * reference-to-DUT scale factor by an optional required deviation, and checks a factor against a
 * band around 1.0 whose width is set in percent and stored as a fraction.
 */
using System;

namespace Jaltelio.Common.Metrology.Measurements
{
    public class CalibrationMeasurement : BaseMeasurement
    {
        private const double CalibFactorRelativeDefault = 1.0;

        public double CalibFactorTolerancePercent
        {
            get => this._calibFactorToleranceRelative * 100;
            set => this._calibFactorToleranceRelative = value / 100.0;
        }

        public bool IsCalibFactorInTolerance(double calibFactorToCheck)
        {
            // Both bounds are inclusive; with the default of 5 percent the band runs from 0.95 to
            // 1.05.
            return ((calibFactorToCheck <= (this._calibFactorToleranceRelative + CalibFactorRelativeDefault)) &&
                (calibFactorToCheck >= (CalibFactorRelativeDefault - this._calibFactorToleranceRelative)));
        }

        public CalibrationMeasurement(int slot, Type measurementRecordType, int intermediateUpdateTimeS, int channel) : base(slot, measurementRecordType, intermediateUpdateTimeS, channel)
        {
        }

        /// <summary>
        /// Example: reference 100 and DUT 98 give 100/98 ≈ 1.0204, and a required deviation of 2
        /// percent multiplies that by 1.02 to about 1.0408. The result is null when the final
        /// result computed no scale factor, and the call throws when the start or stop record is
        /// missing.
        /// </summary>
        public double? CalculateCalibFactorRel(double refVolumeCm, double? refTimeS = null, double reqDeviationPercent = 0)
        {
            var calibFactor = 1 + (reqDeviationPercent / 100.0);
            var results = this.GetFinalMeasurementResult(refVolumeCm, refTimeS);
            return results.ScaleFactorRefToDut * calibFactor;
        }

        private double _calibFactorToleranceRelative = 0.05;
    }
}
