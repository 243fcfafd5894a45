using System.IO;
using System.Linq;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    [Collection("Bench")]
    public class SequenceTests
    {
        private readonly Bench _bench;

        public SequenceTests(Bench bench)
        {
            _bench = bench;
        }

        [Fact]
        public void TheWholeSequenceRunsOnTheExampleBench()
        {
            var form = _bench.OnUi(() => new MainForm(Path.Combine(Bench.Root, "tests", "data", "sequence-settings.json")));
            var pp = MainForm.CreateProgress(form.Setting, form.IsAutomaticMode, form.MeterCtls, form.TempMeterCtls);
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            pp.OnDebugMessageChanged += (s, e) => log.Enqueue($"{e.Slot} {e.Value}");
            pp.OnRequestFlush += (s, e) => pp.FlushDone = true;
            pp.OnRequestTemperatur += (s, e) => pp.PushedTestBenchTemp = 20.0;

            var ok = MainForm.RunSequence(pp, form.MeterCtls, form.TempMeterCtls);

            File.WriteAllLines("/tmp/seq.log", log);
            Assert.True(ok);
            Assert.Equal(new[] { 2, 3 }, form.MeterCtls.Where(c => c.Ok).Select(c => c.Slot));
            Assert.All(form.MeterCtls.Where(c => !c.Ok), c => Assert.True(c.Failed));
            Assert.Contains("\"Succesfull\": true", File.ReadAllText(Path.Combine(_bench.PostedFolder, "calibration_10002.json")));
            Assert.Contains("\"Succesfull\": false", File.ReadAllText(Path.Combine(_bench.PostedFolder, "calibration_10007.json")));
            Assert.False(File.Exists(Path.Combine(_bench.PostedFolder, "calibration_10004.json")));
        }
    }
}
