/*
 * Computes DUT volume and time over the span between two records, with the supplied counter
 * rollover added, and compares them with an optional reference volume and time. The checks run in
 * a fixed order, and the first one that fails sets State and returns, so every later output keeps
 * its initial zero or null. State stays Okay when reference data are simply absent. Without a
 * reference time the scale factor is the reference volume over the DUT volume; with one, the DUT
 * volume is first rescaled to the reference time through the DUT flow rate.
 */
#nullable enable
using System;
using Jaltelio.Common.Metrology.Measurements.Consts;

namespace Jaltelio.Common.Metrology.Measurements
{
    public readonly struct MeasurementResults
    {
        public MeasurementResults(IMeasurementRecord dutStartRecord,
                                  IMeasurementRecord dutStopRecord,
                                  double accuDutOverflowVolumeCm = 0,
                                  double accuDutOverflowTimeS = 0,
                                  double? refVolumeCm = null,
                                  double? refTimeS = null, 
                                  int requiredChannel = 0,
                                  MeasurementDirection takeDirections =  MeasurementDirection.TakeBoth)
        {
            this.DutStartRecord = dutStartRecord;
            this.DutStopRecord = dutStopRecord;
            this.AccuDutOverflowVolumeCm = accuDutOverflowVolumeCm;
            this.AccuDutOverflowTimeS = accuDutOverflowTimeS;
            this.RefVolumeCm = refVolumeCm;
            this.RefTimeS = refTimeS;
            this.Channel = requiredChannel;

            var densityFix = 1.0;

            State = MeasurementResultsStates.Okay;

            // A struct constructor must assign every field before any return, so all outputs get
            // their defaults before the first early exit.
            DutVolumeCm = DutTimeS = 0.0; CorrectedDutVolumeCm = 0.0;
            DeviationDutToRefPer = DeviationDutToRefRel = null; ScaleFactorRefToDut = null;
           
            DutFlowRateCmPh = RefFlowRateCmPh = null;

            // Both records must carry the required channel; otherwise nothing is computed.
            if ((requiredChannel != DutStartRecord.GetChannel()) || (requiredChannel != DutStopRecord.GetChannel()))
            {
                State = MeasurementResultsStates.WrongChannel;
                return;
            }
            
            switch (takeDirections)
            {
                case MeasurementDirection.TakeBoth:
                    // The overflow sum is measured on the total volume counter, so only its
                    // difference takes it.
                    this.DutVolumeCm = DutStopRecord.GetVolumeCm() + accuDutOverflowVolumeCm - DutStartRecord.GetVolumeCm();
                    break;
                // The forward and backward cases use their own counters and add no rollover.
                case MeasurementDirection.TakeOnlyForward:
                    this.DutVolumeCm = DutStopRecord.GetForwardVolumeCm() - DutStartRecord.GetForwardVolumeCm();
                    break;
                case MeasurementDirection.TakeOnlyBackward:
                    this.DutVolumeCm = DutStopRecord.GetNegativeReserveVolumeCm() - DutStartRecord.GetNegativeReserveVolumeCm();
                    break;
                default:
                    this.DutVolumeCm = DutStopRecord.GetVolumeCm() + accuDutOverflowVolumeCm - DutStartRecord.GetVolumeCm();
                    break;
            }
            // The factor is 1.0, so CorrectedDutVolumeCm starts equal to DutVolumeCm.
            this.CorrectedDutVolumeCm = this.DutVolumeCm * densityFix;

            var absoluteCorrectedDutVolumeCm = Math.Abs(this.CorrectedDutVolumeCm);

            this.DutTimeS = DutStopRecord.GetTimeS() + accuDutOverflowTimeS - DutStartRecord.GetTimeS();
            // DutTimeS is already set when this check fails.
            if (accuDutOverflowTimeS < 0.0)
            {
                State = MeasurementResultsStates.InvalidOverFlowTime;
                return;
            }

            if ((this.DutTimeS < 0.0) || (DutStopRecord.GetTimeS() < 0.0) || (DutStartRecord.GetTimeS() < 0.0))
            {
                State = MeasurementResultsStates.InvalidDutTime;
                return;
            }

            // Negative times are already rejected, so this catches exactly zero, such as when the
            // start and stop records are the same record.
            if (Math.Abs(this.DutTimeS) <= 0.0)
            {
                State = MeasurementResultsStates.ZeroDutTime;
                return;
            }

            // Computed before the zero-volume check, so DutFlowRateCmPh is set, to 0, even when
            // State becomes ZeroDutVolume. Example: 10 over 36 s is about 0.278 per second, or
            // 1000 per hour.
            var dutFlowRateCmPs = this.DutVolumeCm / this.DutTimeS;
            this.DutFlowRateCmPh = dutFlowRateCmPs * 3600.0;
            if (absoluteCorrectedDutVolumeCm <= 0.0)
            {
                State = MeasurementResultsStates.ZeroDutVolume;
                return;
            }

            // With no reference volume, State stays Okay and the scale factor and deviations stay
            // null.
            if (!refVolumeCm.HasValue)
                return;

            var absoluteRefVolumeCm = Math.Abs(refVolumeCm.Value);
            if (absoluteRefVolumeCm <= 0.0)
            {
                State = MeasurementResultsStates.ZeroRefVolume;
                return;
            }


            // Uses absolute values, so the flow direction does not change the factor; for example,
            // reference 98 and DUT -100 give 0.98.
            this.ScaleFactorRefToDut = absoluteRefVolumeCm / absoluteCorrectedDutVolumeCm;
            this.DeviationDutToRefRel = 0.0;
            this.DeviationDutToRefPer = 0.0;

            // Without a reference time the deviations stay at 0.0.
            if (!refTimeS.HasValue) return;

            if (Math.Abs(refTimeS.Value) <= 0.0)
            {
                State = MeasurementResultsStates.ZeroRefTime;
                return;
            }

            if (refTimeS.Value < 0.0)
            {
                State = MeasurementResultsStates.InvalidRefTime;
                return;
            }

            // Rescales the DUT volume to the reference interval. Example: DUT 100 in 50 s is 2 per
            // second, so a reference of 98 in 49 s makes the corrected DUT volume 98, the scale
            // factor 1 and the deviation 0.
            this.CorrectedDutVolumeCm = dutFlowRateCmPs * refTimeS.Value;
            absoluteCorrectedDutVolumeCm = Math.Abs(this.CorrectedDutVolumeCm);
            // Uses the signed reference values, unlike the scale factor.
            this.RefFlowRateCmPh = (refVolumeCm.Value / refTimeS.Value) * 3600.0;
            this.ScaleFactorRefToDut = absoluteRefVolumeCm / absoluteCorrectedDutVolumeCm;
            // Relative to the reference: a corrected DUT volume of 100 against a reference of 98
            // gives (100 - 98) / 98 ≈ 0.0204, or 2.04 percent.
            this.DeviationDutToRefRel = (absoluteCorrectedDutVolumeCm - absoluteRefVolumeCm) / absoluteRefVolumeCm;
            this.DeviationDutToRefPer = this.DeviationDutToRefRel * 100.0;
        }

        public readonly MeasurementResultsStates State;
        public readonly int Channel;
        public readonly double AccuDutOverflowVolumeCm;
        public readonly double AccuDutOverflowTimeS;
        public readonly IMeasurementRecord DutStartRecord;
        public readonly IMeasurementRecord DutStopRecord;
        public readonly double DutVolumeCm;
        public readonly double CorrectedDutVolumeCm;
        public readonly double? RefVolumeCm;
        public readonly double DutTimeS;
        public readonly double? RefTimeS;
        public readonly double? DutFlowRateCmPh;
        public readonly double? RefFlowRateCmPh;
        /// <summary>
        /// Set only when a non-zero reference volume has passed every earlier check.
        /// </summary>
        public readonly double? ScaleFactorRefToDut;
        public readonly double? DeviationDutToRefRel;
        public readonly double? DeviationDutToRefPer;
    }
}
