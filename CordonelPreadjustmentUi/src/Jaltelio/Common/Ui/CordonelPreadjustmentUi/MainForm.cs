/*
 * Builds the bench window and runs the pre-adjustment sequence over it. The constructor reads the
 * JSON settings and creates one slot control for each thermometer slot and each meter slot. The
 * Start button resets every slot, builds a fresh ProcessProgress, connects its events to dialogs,
 * the log box and the status label, and hands it to RunSequence on a thread-pool task. RunSequence
 * takes its steps from Steps and drives each one through RunStep, which polls the progress until
 * the step clears IsBusy or a cancel arrives. Events raised on worker threads reach the controls
 * through UiInvoke. The static helpers receive all their state as arguments, so they need no form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CordonelPreadjustmentUi;
using CordonelPreadjustmentUi.Processes;
using CordonelPreadjustmentUi.Processes.Actions;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Jaltelio.Common.Fonts;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Parameters;
using Newtonsoft.Json.Linq;
using PreAdjustmentControl;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi
{
    /// <summary>
    /// The bench: one slot control per meter and thermometer slot of the settings, and the
    /// pre-adjustment sequence that runs over them.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Resolved against the program's base directory rather than the working directory, so
        /// starting from another folder still finds the file.
        /// </summary>
        internal static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PreAdjustmentSettings.json");

        /// <summary>
        /// Filled once by the constructor and handed to the progress of every run.
        /// </summary>
        internal readonly PreAdjustmentSettingsContainer Setting;
        internal readonly bool IsAutomaticMode;
        internal readonly List<MeterStateControl> MeterCtls = new List<MeterStateControl>();
        /// <summary>
        /// Thermometer slots; RunSequence never unchecks these after a step, and only its final
        /// pass sets their state.
        /// </summary>
        internal readonly List<MeterStateControl> TempMeterCtls = new List<MeterStateControl>();
        /// <summary>
        /// The progress of the latest run, read by Stop; it stays null until the first Start, so
        /// Stop does nothing before then.
        /// </summary>
        private ProcessProgress Progress;

        public MainForm() : this(SettingsFile)
        {
        }

        /// <summary>
        /// InitializeComponent must come first so that flp_Slots exists when the slot controls are
        /// added, and CreateHandles must come last so that it also reaches those controls.
        /// </summary>
        internal MainForm(string settingsFile)
        {
            InitializeComponent();
            // Register keeps a resolver that is already set, so a second form does not replace it.
            WindowsFontsStandIn.Register();
            Setting = LoadSettings(settingsFile, out IsAutomaticMode);
            foreach (var slot in Setting.TempMeters)
            {
                // A thermometer meter is built from its slot alone, without a path count.
                TempMeterCtls.Add(new TempMeterStateControl(slot) { Meter = new ZeroFlowGenesisMeter(slot) });
            }
            foreach (var slot in Setting.Meters)
            {
                // The SP steps read path index 2, so a one-path meter keeps three path containers.
                MeterCtls.Add(new MeterStateControl(slot) { Meter = new ZeroFlowGenesisMeter(slot, Setting.NumberOfPaths == 1 ? 3 : Setting.NumberOfPaths) });
            }
            // Thermometers are added ahead of meters, so they appear first in the panel. Every
            // slot starts checked, and RunSequence unchecks a meter once it fails a step.
            foreach (var ctl in TempMeterCtls.Concat(MeterCtls))
            {
                ctl.SetChecked(true);
                // The foreach variable is fresh on each pass, so each handler refers to its own
                // slot.
                ctl.OnRequestDetails += (s, e) => Prompt($"METER {ctl.Slot}", ctl.GetLog());
                ctl.OnWatcherFailed += (s, e) => AddLog($"Temperature watch failed on slot {ctl.Slot}");
                flp_Slots.Controls.Add(ctl);
            }
            // For example, a two-path setting gives the title "Cordonel pre-adjustment - 2
            // path(s)".
            Text += " - " + Setting.NumberOfPaths + " path(s)";
            CreateHandles(this);
        }

        /// <summary>
        /// The slot controls update themselves from worker threads through Invoke when
        /// InvokeRequired. Under Mono a control without a handle answers false there, even when its
        /// form lives on another thread, so every handle is made now, on this thread, parents first.
        /// </summary>
        private static void CreateHandles(Control control)
        {
            // The value is discarded; reading the property is what creates the handle.
            _ = control.Handle;
            foreach (Control child in control.Controls)
            {
                CreateHandles(child);
            }
        }

        /// <summary>
        /// Reads the settings file: constructor arguments by their parameter names, plus the flags
        /// the constructor doesn't take. With no file, the default settings.
        /// </summary>
        internal static PreAdjustmentSettingsContainer LoadSettings(string file, out bool isAutomaticMode)
        {
            // An out parameter must be assigned before the early return below.
            isAutomaticMode = false;
            if (!File.Exists(file))
            {
                // Without a file, automatic mode stays off.
                return PreAdjustmentSettingsContainer.DefaultSettings();
            }
            var values = JObject.Parse(File.ReadAllText(file));
            // Single throws if the container has no public constructor or more than one.
            var ctor = typeof(PreAdjustmentSettingsContainer).GetConstructors().Single();
            // Each argument comes from the JSON key that matches its parameter name exactly, with
            // the same case, or else from the parameter's declared default. A parameter that has
            // no default must therefore appear in the file.
            var setting = (PreAdjustmentSettingsContainer)ctor.Invoke(ctor.GetParameters()
                .Select(p => values[p.Name] == null ? p.DefaultValue : values[p.Name].ToObject(p.ParameterType)).ToArray());
            // If these three keys are missing, the setters get false. The three flags after them
            // fall back to whatever the constructor set.
            setting.SetTempUseManualInput((bool?)values["tempUseManualInput"] ?? false);
            setting.SetTempUsePtOverSps((bool?)values["tempUsePtOverSps"] ?? false);
            setting.SetTempUseTempFlansh((bool?)values["tempUseTempFlansh"] ?? false);
            setting.doAmplTest = (bool?)values["doAmplTest"] ?? setting.doAmplTest;
            setting.doOffsetTest = (bool?)values["doOffsetTest"] ?? setting.doOffsetTest;
            setting.Production = (bool?)values["production"] ?? setting.Production;
            isAutomaticMode = (bool?)values["isAutomaticMode"] ?? false;
            return setting;
        }

        /// <summary>
        /// A new progress for each run, its slot messages kept in the slot logs.
        /// </summary>
        internal static ProcessProgress CreateProgress(PreAdjustmentSettingsContainer setting, bool isAutomaticMode, List<MeterStateControl> meterCtls, List<MeterStateControl> tempMeterCtls)
        {
            // Resources.Logo builds a new Bitmap on each read, so every run's progress gets its
            // own image.
            var pp = new ProcessProgress { Setting = setting, IsAutomaticMode = isAutomaticMode, Logo = Properties.Resources.Logo };
            // A message goes to the first control whose Slot matches, meters before thermometers.
            // A message that matches no control is dropped here, but it still reaches the main log
            // through the handler that btn_Start adds.
            pp.OnDebugMessageChanged += (s, e) =>
                meterCtls.Concat(tempMeterCtls).FirstOrDefault(c => c.Slot == e.Slot)?.Log($"{DateTime.Now:HH:mm:ss} {e.Source} {e.Value}");
            return pp;
        }

        /// <summary>
        /// The steps in their order; the SP steps stand in for their twins on a one-path bench.
        /// </summary>
        internal static List<BaseProcess> Steps(PreAdjustmentSettingsContainer setting)
        {
            // A one-path bench uses the SP variant wherever one exists; PressureTest has none.
            var sp = setting.NumberOfPaths == 1;
            // These four steps always run. With both tests off the sequence has seven steps, and
            // with both on it has nine.
            var steps = new List<BaseProcess>
            {
                new PrepareTestProcess("PrepareTest", StatusPanelItems.PrepareTest, "Preparing test", "Preparing test failed", 1),
                new LoginProcess("Login", StatusPanelItems.Login, "Logging in", "Login failed", 20),
                sp ? new SPPreparationProcess("Preparation", StatusPanelItems.Preparation, "Preparing meters", "Preparation failed", 30)
                   : new PreparationProcess("Preparation", StatusPanelItems.Preparation, "Preparing meters", "Preparation failed", 30),
                new FlushProcess("Flush", StatusPanelItems.Flush, "Flushing", "Flush failed", 180)
            };
            if (setting.doAmplTest)
            {
                steps.Add(sp ? new SPAmplitudeTestProcess("AmplitudeTest", StatusPanelItems.AmplitudeTest, "Amplitude test", "Amplitude test failed", 300)
                             : new AmplitudeTestProcess("AmplitudeTest", StatusPanelItems.AmplitudeTest, "Amplitude test", "Amplitude test failed", 300));
            }
            if (setting.doOffsetTest)
            {
                steps.Add(sp ? new SPOffsetTestProcess("OffsetTest", StatusPanelItems.ZeroFlowOffset, "Zero-flow offset test", "Zero-flow offset test failed", 300)
                             : new OffsetTestProcess("OffsetTest", StatusPanelItems.ZeroFlowOffset, "Zero-flow offset test", "Zero-flow offset test failed", 300));
            }
            steps.Add(sp ? new SPTemperatureCalibrationProcess("TemperatureCalibration", StatusPanelItems.TemperatureCalibration, "Temperature calibration", "Temperature calibration failed", 120)
                         : new TemperatureCalibrationProcess("TemperatureCalibration", StatusPanelItems.TemperatureCalibration, "Temperature calibration", "Temperature calibration failed", 120));
            steps.Add(new PressureTestProcess("PressureTest", StatusPanelItems.PressureTest, "Pressure test", "Pressure test failed", 60));
            steps.Add(sp ? new SPCompletionProcess("Completion", StatusPanelItems.Completion, "Completing", "Completion failed", 60)
                         : new CompletionProcess("Completion", StatusPanelItems.Completion, "Completing", "Completion failed", 60));
            return steps;
        }

        /// <summary>
        /// Runs the steps one after the other until the end, an abort or a cancellation; a meter
        /// that fails a step is taken out of the later ones and stays failed. Each slot then shows
        /// its state; after an abort none shows as passed.
        /// </summary>
        internal static bool RunSequence(ProcessProgress pp, List<MeterStateControl> meterCtls, List<MeterStateControl> tempMeterCtls)
        {
            // Keeps every meter that failed any step, so the final pass marks it failed whatever
            // its Failed flag says by then.
            var failed = new List<MeterStateControl>();
            foreach (var step in Steps(pp.Setting))
            {
                RunStep(step, pp, meterCtls, tempMeterCtls);
                // Only meters that are still enabled count, so a meter unchecked after an earlier
                // step is not added again.
                var failedNow = meterCtls.Where(c => c.IsEnabled && c.Failed).ToList();
                failedNow.ForEach(c => c.SetChecked(false));
                failed.AddRange(failedNow);
                // This check comes after the failures are recorded, so a cancelled step still
                // takes out the meters that failed in it. Setting Aborted here makes a cancel end
                // the run exactly as an abort does.
                if (pp.CancellationSource.IsCancellationRequested || pp.Aborted)
                {
                    pp.DebugMessage(step.FailedMessage);
                    pp.Aborted = true;
                    break;
                }
            }
            foreach (var ctl in meterCtls.Concat(tempMeterCtls))
            {
                ctl.Failed |= failed.Contains(ctl);
                // If the run was aborted, even a meter that passed every finished step shows as
                // not OK.
                ctl.Ok = ctl.IsEnabled && !ctl.Failed && !pp.Aborted;
                ctl.SetUi();
            }
            pp.StatusLabel = pp.Aborted ? "Sequence aborted" : "Sequence finished";
            // btn_Start ignores this result; it only re-enables its buttons.
            return !pp.Aborted;
        }

        /// <summary>
        /// Starts the step off this thread and waits until it is done or cancelled.
        /// </summary>
        internal static void RunStep(BaseProcess step, ProcessProgress pp, List<MeterStateControl> meterCtls, List<MeterStateControl> tempMeterCtls)
        {
            // Set before the step starts, so the loop cannot see a false left over from the
            // previous step. The wait ends when the step sets IsBusy back to false.
            pp.IsBusy = true;
            step.StartProcess(pp, meterCtls, tempMeterCtls);
            // Polls every 50 ms. On cancellation it returns at once, even while IsBusy is still
            // true.
            while (pp.IsBusy && !pp.CancellationSource.IsCancellationRequested)
            {
                Thread.Sleep(50);
            }
        }

        private void btn_Start_Click(object sender, EventArgs e)
        {
            // Start is disabled first, so a second click cannot begin another run on the same
            // controls.
            btn_Start.Enabled = false;
            btn_Stop.Enabled = true;
            tb_Log.Clear();
            foreach (var ctl in MeterCtls.Concat(TempMeterCtls))
            {
                ctl.Failed = false;
                // The flag is raised only for this one SetUi call and lowered right after it.
                ctl.SetToUnknownStatus = true;
                ctl.SetUi();
                ctl.SetToUnknownStatus = false;
            }
            // Each run gets a new progress with its own handlers, and Stop cancels through the
            // stored reference.
            var pp = Progress = CreateProgress(Setting, IsAutomaticMode, MeterCtls, TempMeterCtls);
            // Messages without a slot are logged as they are. Slot messages are logged as, for
            // example, "[Source] Slot 3 <PcbId>: text".
            pp.OnDebugMessageChanged += (s, a) => AddLog(a.Slot == null ? a.Value : $"[{a.Source}] Slot {a.Slot} {a.PcbId}: {a.Value}");
            pp.OnStatusLabelChanged += (s, a) => UiInvoke(() => sl_Status.Text = a.Value);
            pp.OnBubblesChanged += (s, a) => UiInvoke(() => pb_Busy.Visible = a.Value);
            pp.OnForceFailedMessage += (s, a) => UiInvoke(() => Prompt("Failed", "All meters failed, the sequence stops."));
            pp.OnRequestFlush += (s, a) => UiInvoke(() =>
            {
                var flush = new FlushParams((global::Logic.ProductionToProductMapper.Cordonel.MeterSize)(int)a.Value);
                // Prompt does not block, so the handler returns at once, and FlushDone becomes
                // true only when the user clicks "Flush done".
                Prompt("Flush", flush.Message, "Flush done", () => pp.FlushDone = true);
            });
            // The bench dialog ends the wait for a temperature only while no slot temperature
            // prompt is open; an open prompt ends it on Confirm.
            var selecting = false;
            pp.OnRequestTemperatur += (s, a) => UiInvoke(() =>
            {
                // The dialog is modal, so the UI thread waits here until it closes. The value is
                // pushed even while a slot prompt is open, but the wait then stays in place; the
                // |= can set TempretureSelected but never clears it.
                var temperature = AskBenchTemperature();
                pp.PushedTestBenchTemp = temperature;
                pp.TempretureSelected |= !selecting;
            });
            pp.OnRequestTempretureSelection += (s, a) =>
            {
                // Set on the raising thread before the prompt is queued, so a bench-temperature
                // answer in between cannot end the wait early.
                selecting = true;
                pp.TempretureSelected = false;
                UiInvoke(() => Prompt("Temperature", "Enter the water temperature on the slots, then confirm.", "Confirm", () =>
                {
                    selecting = false;
                    pp.TempretureSelected = true;
                }));
            };
            // The continuation runs on a pool thread, so it goes through UiInvoke. The buttons are
            // restored whether the sequence finished, aborted or threw, and an exception only
            // reaches the log, wrapped in an AggregateException.
            Task.Run(() => RunSequence(pp, MeterCtls, TempMeterCtls)).ContinueWith(t => UiInvoke(() =>
            {
                if (t.IsFaulted) AddLog(t.Exception.ToString());
                pb_Busy.Visible = false;
                btn_Start.Enabled = true;
                btn_Stop.Enabled = false;
            }));
        }

        private void btn_Stop_Click(object sender, EventArgs e)
        {
            // Cancel only signals. RunStep and RunSequence notice it at their next check.
            Progress?.CancellationSource.Cancel();
        }

        private void Prompt(string title, string message, string button = "Ok", Action confirmed = null)
        {
            // Shown modeless with Show, so the caller is not blocked. The callback runs before the
            // box closes.
            var box = new MsgBox(title, message, button);
            box.ButtonClicked += (s, e) =>
            {
                confirmed?.Invoke();
                box.Close();
            };
            box.Show(this);
        }

        private double AskBenchTemperature()
        {
            using (var dialog = new Form { Text = "Bench temperature °C", Width = 260, Height = 110, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                // Accepts 0 to 50 in steps of 0.1 and starts at 20. The result of ShowDialog is
                // not checked, so closing the dialog another way still returns the shown value.
                var input = new NumericUpDown { Minimum = 0, Maximum = 50, DecimalPlaces = 1, Increment = 0.1M, Value = 20, Left = 10, Top = 10 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 140, Top = 8 };
                dialog.Controls.AddRange(new Control[] { input, ok });
                dialog.AcceptButton = ok;
                dialog.ShowDialog(this);
                return (double)input.Value;
            }
        }

        private void AddLog(string text)
        {
            // Each line gets a local time stamp, for example "14:03:07 text".
            UiInvoke(() => tb_Log.AppendText($"{DateTime.Now:HH:mm:ss} {text}{Environment.NewLine}"));
        }

        private void UiInvoke(Action action)
        {
            // This check depends on the handles that CreateHandles made in the constructor.
            // BeginInvoke queues the action and returns at once, so worker threads never wait for
            // the UI, and the queued actions run in order.
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
