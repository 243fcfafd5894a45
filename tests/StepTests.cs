/*
 * Runs single preadjustment steps against bench slots and checks what each step leaves on the
 * meters, the controls and the log. The Run helper builds a manual-mode progress object for the
 * given setting and controls, lets the test attach handlers, and then runs one step through
 * MainForm.RunStep. Each test therefore starts from whatever state it has put the slots in itself,
 * such as logged in or recording, and tests that start recording stop it after the step. The last
 * test drives a slot control's check box, picture and temperature field directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CordonelPreadjustmentUi.Processes;
using CordonelPreadjustmentUi.Processes.Actions;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using PreAdjustmentControl;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    /// <summary>
    /// Shares the Bench fixture and runs one test at a time with the other bench test classes.
    /// </summary>
    [Collection("Bench")]
    public class StepTests
    {
        private readonly Bench _bench;

        public StepTests(Bench bench)
        {
            _bench = bench;
        }

        /// <summary>
        /// Handlers are attached before RunStep so that they are already in place for any request
        /// the step raises; the false argument selects manual mode.
        /// </summary>
        private static ProcessProgress Run(BaseProcess step, PreAdjustmentSettingsContainer setting, List<MeterStateControl> meters, List<MeterStateControl> temps, Action<ProcessProgress> handlers = null)
        {
            var pp = MainForm.CreateProgress(setting, false, meters, temps);
            handlers?.Invoke(pp);
            MainForm.RunStep(step, pp, meters, temps);
            return pp;
        }

        /// <summary>
        /// Decodes a register's raw bytes as an int for comparison.
        /// </summary>
        private static int Register(MeterStateControl ctl, string name) => RegisterConverter.ByteArrayToValue<int>(ctl.Meter.ReadRegister(name));

        [Fact]
        public void LoginFailsOnlyTheSlotsWithoutMeterOrPasswordAndTakesTheFlangeCredentials()
        {
            // A unique temporary folder set as XDG_CONFIG_HOME supplies Genesis/TempFlansch.json,
            // which pairs PCB id 20001 and a password with thermometer slot 1. The variable stays
            // set for the rest of the test process.
            var config = Path.Combine(Path.GetTempPath(), "bench-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(config, "Genesis"));
            File.WriteAllText(Path.Combine(config, "Genesis", "TempFlansch.json"), "[{\"PcbID\":\"20001\",\"Password\":\"genesis\",\"Slot\":1}]");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            var setting = new PreAdjustmentSettingsContainer();
            // With the flange option on, login also gives the thermometer the id from the file and
            // switches it to CalcTof mode.
            setting.SetTempUseTempFlansh(true);
            var meters = new[] { 2, 5, 6 }.Select(s => _bench.Slot(s)).ToList();
            var flange = _bench.Slot(1, thermometer: true);

            // Slot 2 logs in, while slots 5 and 6 fail login without aborting the step.
            var pp = Run(new LoginProcess("Login", StatusPanelItems.Login, "", "", 1), setting, meters, new List<MeterStateControl> { flange });

            Assert.False(pp.Aborted);
            Assert.Equal(new[] { false, true, true }, meters.Select(m => m.LoginFailed));
            Assert.True(meters[0].Meter.IsLoggedOn);
            Assert.Equal("20001", flange.OverridePcbId);
            Assert.Equal(MeterStateControl.TempMode.CalcTof, flange.MeterTempMode);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(1)]
        public void PreparationWritesTheMeterSetupAndTheServicesProgrammingData(int paths)
        {
            // The bench slots have three paths in both cases; only the setting's path count
            // decides which step runs and what it writes.
            var setting = new PreAdjustmentSettingsContainer(numberOfPaths: paths, meterSize: MeterSize.DN20);
            var meters = new[] { 2, 3 }.Select(s => _bench.Slot(s, paths: 3)).ToList();
            meters.ForEach(m => m.Meter.Login());
            BaseProcess step = paths == 1
                ? new SPPreparationProcess("Preparation", StatusPanelItems.Preparation, "", "", 1)
                : new PreparationProcess("Preparation", StatusPanelItems.Preparation, "", "", 1);

            Run(step, setting, meters, new List<MeterStateControl>());

            Assert.All(meters, m => Assert.False(m.Failed));
            Assert.Equal("Pcb:10002", meters[0].Id);
            // Path 1's cal factor is written in both modes but path 3's only by the multi-path
            // step, and meter size DN20 is stored as 20.
            Assert.Equal(15625, Register(meters[0], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.CalFactor1));
            Assert.Equal(paths == 1 ? 0 : 15625, Register(meters[0], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.CalFactor3));
            Assert.Equal(20, Register(meters[0], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.MeterSize));
            Assert.Equal(6, Register(meters[0], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.LedMode));
            Assert.Equal(10, Register(meters[1], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.FirstHitUpdatePeriod));
            // DelayedLedOff is 7200 on slot 2 only with three paths and is absent from slot 3's
            // register set.
            Assert.Equal(paths == 1 ? 0 : 7200, Register(meters[0], "GENESISFLOW_DelayedLedOff"));
            Assert.DoesNotContain(meters[1].Meter.GetRegistersDic(), r => r.Key.RegisterName == "GENESISFLOW_DelayedLedOff");
        }

        [Fact]
        public void TheOffsetTestFailsTooManyBadRecordsAndOffsetsBeyondTheLimitInPicoseconds()
        {
            // Zero settling time keeps the step short. Each test takes 100 lines, the offset limit
            // is 2 ps, and the bad-data limit is 1000.
            var setting = new PreAdjustmentSettingsContainer(offsetTestSettlingTime: 0, offsetTestZeroflowOffsetTestNumberOfLines: 100, offsetTestOffsetLimitPS: 2, offsetTestBadDataLimit: 1000);
            var meters = new[] { 2, 11 }.Select(s => _bench.Slot(s)).ToList();
            // Recording runs around the step and is stopped once the step returns.
            meters.ForEach(m => { m.Meter.Login(); m.Meter.StartRecordData(); });
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();

            Run(new OffsetTestProcess("OffsetTest", StatusPanelItems.ZeroFlowOffset, "", "", 1), setting, meters, new List<MeterStateControl>(),
                p => p.OnDebugMessageChanged += (s, e) => log.Enqueue($"{e.Slot} {e.Value}"));

            meters.ForEach(m => m.Meter.StopRecordData());
            // Slot 2's path-2 average of 3.00 ps exceeds the 2 ps limit, so its delta check fails;
            // slot 11 fails on bad data packages.
            Assert.Contains(log, l => l.StartsWith("2 Average delta time of flight valuePATH2:") && l.EndsWith("in picoseconds= 003.00"));
            Assert.Contains("2 Delta time of flight check failed", log);
            Assert.Contains(log, l => l.Contains("To many bad data Packages 11;"));
            Assert.All(meters, m => Assert.True(m.Failed));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TemperatureCalibrationTakesTheOperatorsOrTheBenchsTemperature(bool ptOverSps)
        {
            // Both handlers below supply 20 °C, one as the bench temperature and one typed into
            // each control, so the expected result is the same whichever request the flag makes
            // the step raise.
            var setting = new PreAdjustmentSettingsContainer(offsetTestSettlingTime: 0);
            setting.SetTempUsePtOverSps(ptOverSps);
            var meters = new[] { 2, 9 }.Select(s => _bench.Slot(s)).ToList();
            meters.ForEach(m => { m.Meter.Login(); m.Meter.StartRecordData(); });

            var pp = Run(new TemperatureCalibrationProcess("TemperatureCalibration", StatusPanelItems.TemperatureCalibration, "", "", 1), setting, meters, new List<MeterStateControl>(), p =>
            {
                p.OnRequestTemperatur += (s, e) =>
                {
                    p.PushedTestBenchTemp = 20.0;
                    p.TempretureSelected = true;
                };
                p.OnRequestTempretureSelection += (s, e) =>
                {
                    meters.ForEach(m => m.SetTemperature(20.0M));
                    p.TempretureSelected = true;
                };
            });

            meters.ForEach(m => m.Meter.StopRecordData());
            Assert.False(pp.Aborted);
            // 20 °C scaled by 4096 is 81920. Slot 9's meter reads 23.5 °C, as the watch test
            // shows, and fails.
            Assert.Equal(20 * 4096, Register(meters[0], Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Register.Genesisflow.ToFTempCalibrate));
            Assert.False(meters[0].Failed);
            Assert.True(meters[1].Failed);
            // After calibration, the meter's temperature mode is Hand.
            Assert.Equal(MeterStateControl.TempMode.Hand, meters[0].MeterTempMode);
        }

        [Fact]
        public void TheTemperatureWatchShowsTheTemperatureAndFailsOutsideItsLimits()
        {
            // Slot 9 reads 23.5 °C, slot 1 is a flange thermometer, and slot 7 is a thermometer
            // expected to log "temp  NA".
            var meter = _bench.Slot(9);
            var hot = _bench.Slot(12);
            var flange = _bench.Slot(1, thermometer: true);
            var noLut = _bench.Slot(7, thermometer: true);
            meter.Meter.Login();
            hot.Meter.Login();
            var failures = 0;
            // Meter failures add 1 and thermometer failures add 100, so a count from 1 to 99 shows
            // that only the meter's watcher failed.
            meter.OnWatcherFailed += (s, e) => failures++;
            flange.OnWatcherFailed += (s, e) => failures += 100;
            noLut.OnWatcherFailed += (s, e) => failures += 100;
            foreach (var ctl in new[] { meter, hot, flange, noLut })
            {
                ctl.Meter.StartRecordData();
                // An upper limit of 22 for slot 9 puts its 23.5 °C out of range; the others get
                // 35.
                ctl.SetWatcher(15, ctl == meter ? 22 : 35, 1);
            }

            meter.StartTempWatch(MeterStateControl.TempMode.Hand);
            hot.StartTempWatch(MeterStateControl.TempMode.Hand);
            flange.StartTempWatch(MeterStateControl.TempMode.CalcTof);
            noLut.StartTempWatch(MeterStateControl.TempMode.CalcTof);
            // Polls for up to 13 s until the meter's failure, the hot slot's failure, the flange's
            // reading leaving 25 and the NA log line have all appeared.
            for (var i = 0; i < 130 && (failures == 0 || !hot.Failed || flange.GetTemperature() == 25 || !noLut.GetLog().Contains("temp  NA")); i++) Thread.Sleep(100);

            foreach (var ctl in new[] { meter, hot, flange, noLut }) ctl.Meter.StopRecordData();
            Assert.Equal(23.5M, meter.GetTemperature());
            Assert.True(failures >= 1 && failures < 100);
            Assert.True(meter.Failed);
            Assert.True(hot.Failed);
            // The flange's temperature is computed from time of flight and lands near 20.
            Assert.Equal(20.0, (double)flange.GetTemperature(), 1);
            Assert.Contains("temp  NA", noLut.GetLog());
        }

        [Fact]
        public void ASlotControlTakesItsMeterInOrOutAndReportsClicksAndTemperatures()
        {
            // Built through the bench helper with a fresh meter object for slot 3; the inner
            // controls are found by name.
            var ctl = _bench.OnUi(() => new MeterStateControl(3) { Meter = new ZeroFlowGenesisMeter(3) });
            var box = (System.Windows.Forms.CheckBox)ctl.Controls.Find("cB_ZeroFlowCal_EnableMeter", true).Single();
            object details = null;
            decimal? entered = null;
            ctl.OnRequestDetails += (s, e) => details = s;
            ctl.OnTempretureChangedHandler += (s, e) => entered = e.Value;

            // Checking the box enables the slot. Once it is unchecked, login skips the slot and
            // its meter stays logged out.
            box.Checked = true;
            Assert.True(ctl.IsEnabled);
            box.Checked = false;
            Run(new LoginProcess("Login", StatusPanelItems.Login, "", "", 1), new PreAdjustmentSettingsContainer(), new List<MeterStateControl> { ctl }, new List<MeterStateControl>());
            Assert.False(ctl.Meter.IsLoggedOn);

            // Control.OnClick is protected, so reflection raises the picture box's click. The
            // control passes it on as OnRequestDetails with itself as the sender.
            typeof(System.Windows.Forms.Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(ctl.Controls.Find("pB_Meter", true).Single(), new object[] { EventArgs.Empty });
            Assert.Same(ctl, details);

            ((System.Windows.Forms.NumericUpDown)ctl.Controls.Find("nUD_TempField_Celsius", true).Single()).Value = 21.5M;
            // Setting the temperature field raises the change event with the entered value; 60 is
            // rejected with an ArgumentException.
            Assert.Equal(21.5M, entered);
            Assert.ThrowsAny<ArgumentException>(() => ctl.SetTemperature(60));
        }
    }
}
