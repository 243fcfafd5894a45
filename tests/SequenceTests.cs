/*
 * End-to-end runs of the whole step sequence on the example bench, one with a multi-path settings
 * file and one with a one-path file. Each test builds the main form from its settings file and
 * creates the progress object for the form's meter and thermometer controls. It then answers the
 * progress object's requests itself in place of an operator, runs the sequence, and checks slot
 * outcomes, written registers, log lines and the files posted into the bench's folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    /// <summary>
    /// Shares the Bench fixture with the other bench tests and runs one test at a time with them.
    /// </summary>
    [Collection("Bench")]
    public class SequenceTests
    {
        private readonly Bench _bench;

        public SequenceTests(Bench bench)
        {
            _bench = bench;
        }

        /// <summary>
        /// Reads a register by name from the slot's meter and decodes its raw bytes as an int, so
        /// the assertions compare plain numbers.
        /// </summary>
        private static int Register(MeterStateControl ctl, string name) => RegisterConverter.ByteArrayToValue<int>(ctl.Meter.ReadRegister(name));

        [Fact]
        public void TheWholeSequenceRunsOnTheExampleBench()
        {
            var form = _bench.OnUi(() => new MainForm(Path.Combine(Bench.Root, "tests", "data", "sequence-settings.json")));
            var pp = MainForm.CreateProgress(form.Setting, form.IsAutomaticMode, form.MeterCtls, form.TempMeterCtls);
            var log = new ConcurrentQueue<string>();
            var flushSize = (MeterSize?)null;
            pp.OnDebugMessageChanged += (s, e) => log.Enqueue($"{e.Slot} {e.Value}");
            // The flush request's meter size is kept for the check below, and FlushDone
            // acknowledges it. A temperature request is answered with 20.0 °C as the bench
            // temperature.
            pp.OnRequestFlush += (s, e) =>
            {
                flushSize = e.Value;
                pp.FlushDone = true;
            };
            pp.OnRequestTemperatur += (s, e) => pp.PushedTestBenchTemp = 20.0;
            // One second of margin lets a note written right at the start still pass the
            // write-time check at the end, even with coarse file timestamps.
            var started = DateTime.Now.AddSeconds(-1);

            var ok = MainForm.RunSequence(pp, form.MeterCtls, form.TempMeterCtls);

            // Controls keyed by slot number for the per-slot register checks.
            var slot = form.MeterCtls.ToDictionary(c => c.Slot);
            Assert.True(ok);
            // Only slots 2 and 3 pass. Every other slot must end with Failed set, not merely
            // without Ok.
            Assert.Equal(new[] { 2, 3 }, form.MeterCtls.Where(c => c.Ok).Select(c => c.Slot));
            Assert.All(form.MeterCtls.Where(c => !c.Ok), c => Assert.True(c.Failed));
            // PrepareTest, Login, Preparation, Flush
            Assert.Contains(" found 9 slots for meters", log);
            // Slots 5 and 6 fail at login, and slot 2's id is taken from its PCB.
            Assert.Equal(new[] { 5, 6 }, form.MeterCtls.Where(c => c.LoginFailed).Select(c => c.Slot));
            Assert.Equal("Pcb:10002", slot[2].Id);
            Assert.Equal(MeterSize.DN32, flushSize);
            // Amplitude test: the optimum of the 8..14 sweep; no signal on path 2 fails slot 7
            Assert.Equal(11, Register(slot[2], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.FirstHitPercent1));
            // Each queued log line is the slot followed by the message, so "7 ..." refers to slot
            // 7.
            Assert.Contains("7 Mean value is zero at 7; PATH2; Value = 000.0000", log);
            // Offset test: the zero offsets in 2^-40 s; low amplitude and invalid data fail slots 8 and 11
            Assert.Equal(new[] { 2, 3, 1 }, new[] { "ZeroOffset1", "ZeroOffset2", "ZeroOffset3" }.Select(r => Register(slot[2], "GENESISFLOW_" + r)));
            Assert.Contains("8 Amplitude check failed!", log);
            Assert.Contains(log, l => l.Contains("To many bad data Packages 11;"));
            // Temperature calibration against the flanges' 20-20.2 °C; slot 9 reads 23.5 °C
            Assert.InRange(Register(slot[2], "GENESISFLOW_ToFTempCalibrate") / 4096.0, 19.9, 20.3);
            Assert.Contains("9 Temperature check failed", log);
            // Pressure test against the flanges' 100000-100400 Pa
            Assert.Contains("3 Watermeter has no pressure sensor!", log);
            // Pressure results are posted as pressure_* files whose JSON carries the PCB id and a
            // passed flag; one passed and one failed file are expected.
            var pressures = Directory.GetFiles(_bench.PostedFolder, "pressure_*").Select(File.ReadAllText).ToList();
            Assert.Contains(pressures, p => p.Contains("\"pcbId\": 10002") && p.Contains("\"passed\": true"));
            Assert.Contains(pressures, p => p.Contains("\"pcbId\": 10004") && p.Contains("\"passed\": false"));
            // Completion: results posted; slot 4's PCB id is unknown to the service, so it gets a return note
            Assert.Contains("\"Succesfull\": true", File.ReadAllText(Path.Combine(_bench.PostedFolder, "calibration_10002.json")));
            Assert.Contains("\"Succesfull\": false", File.ReadAllText(Path.Combine(_bench.PostedFolder, "calibration_10007.json")));
            Assert.False(File.Exists(Path.Combine(_bench.PostedFolder, "calibration_10004.json")));
            // The note is looked for in the parent of the working directory and may appear after
            // RunSequence returns. The test polls up to 100 times at 100 ms, about ten seconds,
            // and only counts files written since the run started.
            bool NoteWritten() => Directory.GetFiles(Path.GetFullPath(".."), "Return note_METER4_*.pdf").Any(f => File.GetLastWriteTime(f) >= started);
            for (var i = 0; i < 100 && !NoteWritten(); i++) Thread.Sleep(100);
            Assert.True(NoteWritten());
        }

        [Fact]
        public void AOnePathBenchRunsTheSpSteps()
        {
            // The one-path settings file selects the SP steps; only flush and temperature
            // selection need an answer here.
            var form = _bench.OnUi(() => new MainForm(Path.Combine(Bench.Root, "tests", "data", "sp-settings.json")));
            var pp = MainForm.CreateProgress(form.Setting, form.IsAutomaticMode, form.MeterCtls, form.TempMeterCtls);
            pp.OnRequestFlush += (s, e) => pp.FlushDone = true;
            pp.OnRequestTempretureSelection += (s, e) => pp.TempretureSelected = true;

            var ok = MainForm.RunSequence(pp, form.MeterCtls, form.TempMeterCtls);

            // The first control is slot 2, which the register checks and the posted file name rely
            // on.
            var slot2 = form.MeterCtls.First();
            Assert.True(ok);
            // Slots 2 and 7 are the only ones that pass in this run.
            Assert.Equal(new[] { 2, 7 }, form.MeterCtls.Where(c => c.Ok).Select(c => c.Slot));
            Assert.Equal(5, Register(slot2, Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.FirstHitPercent2));
            Assert.Equal(1, Register(slot2, Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.ZeroOffset3));
            Assert.InRange(Register(slot2, "GENESISFLOW_ToFTempCalibrate") / 4096.0, 19.9, 20.3);
            Assert.True(File.Exists(Path.Combine(_bench.PostedFolder, "calibration_10002.json")));
        }
    }
}
