/*
 * Unit tests of the measurement classes, without the Bench or a UI. Record builds channel-1
 * records whose counters roll over at 10000 cm and 1000 s. Measure feeds the first record after
 * StartMeasurement, each middle record after RequestIntermediateRecord, and the last after
 * StopMeasurement. The tests then check volumes, rates, deviation, rollover, channel and
 * missing-record handling, and the calibration factor.
 */
using System;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Metrology.Measurements;
using Jaltelio.Common.Metrology.Measurements.Consts;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    public class MeasurementTests
    {
        /// <summary>
        /// SM_Sync is the default mark and is used for the intermediate records. The overflow
        /// values are the rollover points used by the rollover test.
        /// </summary>
        private static MeasurementRecord Record(double volumeCm, double timeS, SyncMarkRecord mark = SyncMarkRecord.SM_Sync) =>
            new MeasurementRecord { Channel = 1, VolumeCm = volumeCm, TimeS = timeS, OverflowVolumeCm = 10000, OverflowTimeS = 1000, SyncMarkRecord = mark };

        private static BaseMeasurement Measure(params MeasurementRecord[] records)
        {
            // The 3600 matches the flow rates asserted below, which are cm per second times 3600,
            // so cm per hour.
            var measurement = new BaseMeasurement(2, typeof(MeasurementRecord), 3600, 1);
            measurement.StartMeasurement();
            measurement.AddData(records[0]);
            for (var i = 1; i < records.Length - 1; i++)
            {
                measurement.RequestIntermediateRecord();
                measurement.AddData(records[i]);
            }
            measurement.StopMeasurement();
            measurement.AddData(records[records.Length - 1]);
            return measurement;
        }

        [Fact]
        public void StartIntermediateAndStopRecordsGiveVolumeFlowRateAndDeviation()
        {
            // Start 1000 cm at 10 s and stop 2020 cm at 60 s give 1020 cm in 50 s. The
            // intermediate record at 30 s does not change the final result.
            var measurement = Measure(Record(1000, 10, SyncMarkRecord.StartRecord), Record(1500, 30), Record(2020, 60, SyncMarkRecord.ManualStopRecord));

            var result = measurement.GetFinalMeasurementResult(1000, 50);

            Assert.Equal(MeasurementStates.IsCompleted, measurement.GetMeasurementState());
            Assert.Equal(MeasurementResultsStates.Okay, result.State);
            Assert.Equal(1020, result.DutVolumeCm, 6);
            Assert.Equal(50, result.DutTimeS, 6);
            // 1020 / 50 × 3600 = 73440 cm/h for the meter against 1000 / 50 × 3600 = 72000 cm/h
            // for the reference. The deviation is (1020 − 1000) / 1000 = 2 %.
            Assert.Equal(1020 / 50.0 * 3600, result.DutFlowRateCmPh.Value, 6);
            Assert.Equal(1000 / 50.0 * 3600, result.RefFlowRateCmPh.Value, 6);
            Assert.Equal(2.0, result.DeviationDutToRefPer.Value, 6);
        }

        [Fact]
        public void CounterRolloverBetweenRecordsIsAddedToTheVolume()
        {
            // The steps are 9000→9900 (+900), 9900→500 across the 10000 rollover (+100 + 500 =
            // 600), and 500→800 (+300), for 1800 in all.
            var measurement = Measure(Record(9000, 0, SyncMarkRecord.StartRecord), Record(9900, 10), Record(500, 15), Record(800, 20, SyncMarkRecord.TargetReachedStopRecord));

            Assert.Equal(1800, measurement.GetFinalMeasurementResult(1800, 20).DutVolumeCm, 6);
            // The short-term result spans only the last two records, 500→800, which is 300.
            Assert.Equal(300, measurement.GetShortTermMeasurementResult().DutVolumeCm, 6);
            measurement.FlowDirectionforCalculatingVol = MeasurementDirection.TakeOnlyForward;
            // With TakeOnlyForward the same records are expected to give 0.
            Assert.Equal(0, measurement.GetFinalMeasurementResult(1800, 20).DutVolumeCm, 6);

            measurement.FlowDirectionforCalculatingVol = MeasurementDirection.TakeBoth;
            // Restarting the same object with a new start and stop pair gives 500, so the earlier
            // records no longer count.
            measurement.StartMeasurement();
            measurement.AddData(Record(1000, 0, SyncMarkRecord.StartRecord));
            measurement.StopMeasurement();
            measurement.AddData(Record(1500, 10, SyncMarkRecord.ManualStopRecord));
            Assert.Equal(500, measurement.GetFinalMeasurementResult(500, 10).DutVolumeCm, 6);
        }

        [Fact]
        public void RecordsOutOfOrderOrMissingGiveTheMissingRecordsError()
        {
            var measurement = new BaseMeasurement(2, typeof(MeasurementRecord), 3600, 1);
            measurement.StartMeasurement();
            // A stop record that arrives before any start record leaves the measurement waiting
            // for start data.
            measurement.AddData(Record(1000, 10, SyncMarkRecord.ManualStopRecord));
            Assert.Equal(MeasurementStates.IsWaitingForStartData, measurement.GetMeasurementState());
            measurement.AddData(Record(1000, 10, SyncMarkRecord.StartRecord));

            // With a start record but no accepted stop record, the final result throws rather than
            // returning an error state.
            var error = Assert.Throws<ApplicationException>(() => measurement.GetFinalMeasurementResult(1000, 50));
            Assert.Equal("Measurement records missing", error.Message);
            // A fresh measurement that has had no data also throws when asked for a short-term
            // result.
            Assert.Throws<ApplicationException>(() => new BaseMeasurement(2, typeof(MeasurementRecord), 3600, 1).GetShortTermMeasurementResult());
        }

        [Fact]
        public void RecordOfAnotherChannelGivesWrongChannel()
        {
            var measurement = Measure(Record(0, 0, SyncMarkRecord.StartRecord), Record(10, 10, SyncMarkRecord.ManualStopRecord));
            // A stop record from channel 2 is swapped in after the run. This case is reported as a
            // WrongChannel state, not as an exception.
            measurement.DutStopRecord = new MeasurementRecord { Channel = 2, VolumeCm = 10, TimeS = 10 };

            Assert.Equal(MeasurementResultsStates.WrongChannel, measurement.GetFinalMeasurementResult(10, 10).State);
        }

        [Fact]
        public void CalibrationFactorToleranceHoldsOnBothSidesOfItsLimit()
        {
            // At 5 %, factors of 1.04 and 0.96 pass while 1.06 and 0.94 fail. The exact limits of
            // 1.05 and 0.95 are not tested.
            var measurement = new CalibrationMeasurement(2, typeof(MeasurementRecord), 3600, 1) { CalibFactorTolerancePercent = 5 };

            Assert.True(measurement.IsCalibFactorInTolerance(1.04));
            Assert.True(measurement.IsCalibFactorInTolerance(0.96));
            Assert.False(measurement.IsCalibFactorInTolerance(1.06));
            Assert.False(measurement.IsCalibFactorInTolerance(0.94));
        }

        [Fact]
        public void CalibrationFactorIsTheScaleFactorWithTheRequiredDeviation()
        {
            var measurement = new CalibrationMeasurement(2, typeof(MeasurementRecord), 3600, 1);
            measurement.StartMeasurement();
            measurement.AddData(Record(0, 0, SyncMarkRecord.StartRecord));
            measurement.StopMeasurement();
            measurement.AddData(Record(980, 10, SyncMarkRecord.ManualStopRecord));

            // The meter shows 980 cm against a reference of 1000 cm, so 1000 / 980 = 1.020408.
            // With the last argument 1 this is multiplied by 1.01, giving about 1.030612.
            Assert.Equal(1000 / 980.0 * 1.01, measurement.CalculateCalibFactorRel(1000, 10, 1).Value, 9);
        }
    }
}
