/*
 * Tests ZeroFlowGenesisMeter directly for two slots: slot 2 has a meter and slot 6 has none. For
 * slot 2 they check the port check, login, a register write with read-back, and streamed records
 * sorted by path. Streaming runs until channel 3 has five records or 100 polls of 50 ms have
 * passed.
 */
using System.Linq;
using System.Threading;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    public class MeterTests
    {
        [Fact]
        public void TheMeterWritesReadsBackAndSortsStreamedRecordsPerPathInMillivolts()
        {
            var meter = new ZeroFlowGenesisMeter(2);
            Assert.True(meter.CheckRequestPort());
            Assert.True(meter.Login());

            Assert.True(meter.WriteRegisterSafe(Register.Genesisflow.FirstHitPercent1, 13));
            Assert.Equal(13, RegisterConverter.ByteArrayToValue<int>(meter.ReadRegister(Register.Genesisflow.FirstHitPercent1)));
            meter.logAmpTest = true;
            meter.StartRecordData();
            // The wait ends early once channel 3, the last path, has five records.
            for (var i = 0; i < 100 && meter.CurrentRecords.Count(r => r.Channel == 3) < 5; i++) Thread.Sleep(50);
            meter.StopRecordData();

            var records = meter.CurrentRecords.ToList();
            Assert.Equal(new[] { 1, 2, 3 }, records.Select(r => r.Channel).Distinct().OrderBy(c => c));
            // Every channel-1 record is expected to carry an amplitude of 350.
            Assert.All(records.Where(r => r.Channel == 1), r => Assert.Equal(350, r.AmplitudeUpV, 6));
            // NotEmpty comes first because Assert.All also passes on an empty list. The per-path
            // lists use index 0 for channel 1 and index 1 for channel 2.
            Assert.NotEmpty(meter.listOfTotalTimeOfFlightSPerPath.Get(0));
            Assert.All(meter.listOfTotalTimeOfFlightSPerPath.Get(0), tof => Assert.Equal(46.0, tof, 6));
            Assert.All(meter.listOfTotalTimeOfFlightSPerPath.Get(1), tof => Assert.Equal(49.5, tof, 6));
        }

        [Fact]
        public void ASlotWithoutMeterNeitherOpensNorLogsIn()
        {
            var meter = new ZeroFlowGenesisMeter(6);

            // For a slot without a meter, the port check throws an IOException, while Login
            // returns false instead of throwing.
            Assert.Throws<System.IO.IOException>(() => meter.CheckRequestPort());
            Assert.False(meter.Login());
        }
    }
}
