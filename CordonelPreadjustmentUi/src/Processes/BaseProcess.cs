/*
 * Shared run logic for the calibration steps. StartProcess binds the meter and thermometer
 * controls and a ProcessProgress, asks the subclass for its unstarted tasks through StartWork and
 * starts them. It then hands off to a background watcher that polls until every task has completed
 * and calls GetSequenceResult, which turns the controls' enabled and failed flags into
 * ProcessProgress.Aborted and a logged summary. CheckAbort marks controls failed when a step fails
 * or the run is cancelled. ReadRegister, ReadRegisterRetry and WriteRegisterSafe wrap meter
 * register access with a pause and logging. Everything here uses CurrentProcessProgress, so
 * StartProcess must run before any other member.
 */
using CordonelPreadjustmentUi.Helper;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Parameters;

namespace CordonelPreadjustmentUi.Processes
{
    /// <summary>
    /// Subclasses supply only StartWork; the other members work on the state that StartProcess
    /// stores.
    /// </summary>
    public abstract class BaseProcess : IProcess
    {
        /// <summary>
        /// Set by StartProcess; GetSequenceResult, CheckAbort and the register helpers dereference
        /// it, so calling them before StartProcess fails.
        /// </summary>
        public ProcessProgress CurrentProcessProgress;
        internal readonly string ProcessName;
        /// <summary>
        /// Taken at construction and taken again when StartProcess runs, so it holds the latest
        /// start.
        /// </summary>
        public DateTimeOffset StartTime;
        public readonly PreAdjustmentControl.StatusPanelItems PanelState;
        public readonly string FailedMessage;
        public readonly string PerformMessage;
        /// <summary>
        /// Zero when the constructor gets null.
        /// </summary>
        public readonly int ExpectedTimeS;


        public BaseProcess(string processName,
            PreAdjustmentControl.StatusPanelItems panelState,
            string performMessage,
            string failedMessage,
            int? expectedTimeS = null)
        {
            ProcessName = processName;
            PanelState = panelState;
            FailedMessage = failedMessage;
            PerformMessage = performMessage;
            StartTime = DateTimeOffset.UtcNow;
            ExpectedTimeS = expectedTimeS ?? 0;
        }

        public abstract List<Task> StartWork();

        /// <summary>
        /// Meter controls. StartProcess replaces this with the caller's list reference instead of
        /// copying it.
        /// </summary>
        internal List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> MeterStateCtls = new List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl>();
        /// <summary>
        /// Thermometer controls, bound the same way as the meter list.
        /// </summary>
        internal List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> TempMeterStateCtls = new List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl>();

        /// <summary>
        /// Returns a new list with the meters first and then the thermometers. Adding to it leaves
        /// the fields unchanged, but the controls in it are the same objects, so setting Failed on
        /// them marks the stored controls.
        /// </summary>
        internal List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> AllMeterStateCtrls()
        {
            var result = new List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl>();
            result.AddRange(MeterStateCtls);
            result.AddRange(TempMeterStateCtls);
            return result;
        }

        /// <summary>
        /// Returns the same ProcessProgress as soon as the tasks are started. The outcome comes
        /// later, when the watcher writes the summary and clears IsBusy.
        /// </summary>
        public ProcessProgress StartProcess(
            ProcessProgress pp,
            List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> MeterCtsl,
            List<Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl> TempMeterCtls)
        {
            List<Task> listOfProcessTasks = new List<Task>();

            try
            {
                StartTime = DateTimeOffset.UtcNow;
                MeterStateCtls = MeterCtsl;
                TempMeterStateCtls = TempMeterCtls;
                CurrentProcessProgress = pp;
                pp.Bubbles = true;
                pp.StatusLabel = PerformMessage;
                pp.DebugMessage(ProcessName + " procedure started");

                try
                {
                    // StartWork must return tasks that are not yet started, because each one is
                    // started below. An already running task makes Start throw, and that surfaces
                    // as the ApplicationException below.
                    listOfProcessTasks = StartWork();
                }
                catch (Exception ex)
                {
                    // A StartWork failure fails every enabled slot. The run goes on with an empty
                    // task list, so the summary follows right away.
                    pp.DebugMessage(string.Format("Error on Start Work ex:{0}", ex));
                    CheckAbort(false);
                }

                listOfProcessTasks.ForEach((t) => t.Start());
            }
            catch (Exception ex)
            {
                // Failures while binding or starting tasks reach the caller, but an exception
                // thrown inside a started task does not reach StartProcess; the watcher only waits
                // for that task to complete.
                throw new ApplicationException("Error on prepare process start", ex);
            }

            Task waitForCompletitionTask = new Task(
                () =>
                {
                    try
                    {
                        // Polls every 5 ms. IsCompleted is also true for faulted and cancelled
                        // tasks, so a task that throws still lets the loop end. An empty list ends
                        // the loop at once.
                        while (!listOfProcessTasks.All((t) => t.IsCompleted))
                        {
                            // On cancellation the watcher leaves without writing a summary and
                            // without clearing IsBusy.
                            if (pp.CancellationSource != null && pp.CancellationSource.IsCancellationRequested)
                            {
                                return;
                            }
                            Thread.Sleep(5);
                        }
                        GetSequenceResult(ProcessName + " sequence");
                        pp.IsBusy = false;
                    }
                    catch (Exception ex)
                    {
                        // This exception faults the watcher task, which StartProcess neither
                        // returns nor waits on.
                        throw new ApplicationException("Error on waiting for completition", ex);
                    }
                }
            );
            waitForCompletitionTask.Start();

            return pp;
        }

        /// <summary>
        /// Returns true only when the container was updated between 0 and
        /// AmpTestActivityCheckInverval seconds ago, bounds included. With an interval of 10, an
        /// age of 3 seconds gives true, while an age of 12 seconds or a negative age gives false.
        /// </summary>
        public bool ActivityCheck(ProcessProgress pp, CordonelPreadjustmentUi.Helper.ActivityCheckMultiPathDataLogContainer<List<double>> listOfTotalTimeOfFlightSPerPath, int seconds)
        {
            if (listOfTotalTimeOfFlightSPerPath.GetSecondsSinceLastUpdate() < 0 || listOfTotalTimeOfFlightSPerPath.GetSecondsSinceLastUpdate() > pp.Setting.AmpTestActivityCheckInverval)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Resets CurrentProcessProgress.Aborted to false, then sets it from the flags. It aborts
        /// when no meter is enabled, or when every enabled thermometer failed. When every enabled
        /// meter failed, it also aborts, calls ForceFailedMessage and returns early. Example:
        /// meters in slots 1 and 2 enabled, only slot 2 failed, no thermometer enabled, gives mixed
        /// success and failure lists and leaves Aborted false.
        /// </summary>
        public void GetSequenceResult(string name)
        {
            CurrentProcessProgress.Aborted = false;

            bool noMeterEnabled = true;
            bool anyMeterEnabled = false;
            bool anyThermoMeterEnabeld = false;

            bool allEnabledMetersFailed = true;
            bool allMeterSucessful = true;
            bool allMeterFailed = true;

            bool allEnabledThermometersFailed = true;
            bool allThermometerSucessfull = true;

            String enabledAndSucessSlots = string.Empty;
            String enabledAndFailedSlots = string.Empty;
            String enabledAndSucessThermoSlots = string.Empty;
            String enabledAndFailedThermoSlots = string.Empty;

            // Only MeterStateCtls decides this, so enabled thermometers alone still lead to the
            // no-device abort.
            noMeterEnabled = !MeterStateCtls.Any(m => m.IsEnabled);
            anyMeterEnabled = MeterStateCtls.Any(m => m.IsEnabled);
            // True when every enabled control, meter or thermometer, has failed. It is also true
            // when none is enabled, because All on an empty set is true.
            allEnabledMetersFailed = AllMeterStateCtrls().Where(e => e.Enabled).All(f => f.Failed);
            allMeterSucessful = !allEnabledMetersFailed;
            allMeterFailed = MeterStateCtls.Where(e => e.Enabled).All(f => f.Failed);

            // Read only inside the thermometer summary further down.
            allEnabledThermometersFailed = TempMeterStateCtls.Where(e => e.Enabled).All(f => f.Failed);
            anyThermoMeterEnabeld = TempMeterStateCtls.Any(e => e.Enabled);
            allThermometerSucessfull = !allEnabledThermometersFailed;

            if (noMeterEnabled)
            {
                CurrentProcessProgress.DebugMessage("\tAPPLICATION:\t\t No device enabled");
                CurrentProcessProgress.DebugMessage("\tAPPLICATION:\t\t " + "ZEROFLOW CALIBRATION sequence failed");
                CurrentProcessProgress.Aborted = true;
            }
            else
            {
                anyMeterEnabled = MeterStateCtls.Any(m => m.IsEnabled);
                anyThermoMeterEnabeld = TempMeterStateCtls.Any(m => m.IsEnabled);
                if (anyMeterEnabled | anyThermoMeterEnabeld)
                {
                    // Recomputed with IsEnabled over meters only. When true, the sequence ends
                    // here as failed and thermometers get no summary.
                    allEnabledMetersFailed = MeterStateCtls.Where(m => m.IsEnabled).All(m => m.Failed);
                    //Abort handling caused by failing METERs
                    if (allEnabledMetersFailed)
                    {
                        CurrentProcessProgress.Aborted = true;

                        CurrentProcessProgress.DebugMessage(name + " failed!");
                        CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");
                        CurrentProcessProgress.ForceFailedMessage();
                        return;
                    }
                }
                if (!anyMeterEnabled)
                {
                    CurrentProcessProgress.Aborted = true;
                    CurrentProcessProgress.DebugMessage("No METER enabled");
                    CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");
                }
                else
                {
                    // Each matching control appends ' Meter <slot> ' and a line break. For
                    // example, slots 1 and 3 yield two lines, ' Meter 1 ' then ' Meter 3 '.
                    foreach (Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl ctl in MeterStateCtls)
                    {
                        if (ctl.IsEnabled & !ctl.Failed)
                        {
                            enabledAndSucessSlots = string.Format("{0} Meter {1} {2}", enabledAndSucessSlots, ctl.Slot, Environment.NewLine);
                        }
                        if (ctl.IsEnabled & ctl.Failed)
                        {
                            enabledAndFailedSlots = string.Format("{0} Meter {1} {2}", enabledAndFailedSlots, ctl.Slot, Environment.NewLine);
                        }
                    }
                    foreach (Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl ctl in TempMeterStateCtls)
                    {
                        if (ctl.IsEnabled & !ctl.Failed)
                        {
                            enabledAndSucessThermoSlots = string.Format("{0} Thermometer {1} {2}", enabledAndSucessThermoSlots, ctl.Slot, Environment.NewLine);
                        }
                        if (ctl.IsEnabled & ctl.Failed)
                        {
                            enabledAndFailedThermoSlots = string.Format("{0} Thermometer {1} {2}", enabledAndFailedThermoSlots, ctl.Slot, Environment.NewLine);
                        }
                    }

                    // allMeterSucessful means no enabled meter failed, which also holds when no
                    // meter is enabled.
                    allMeterSucessful = !MeterStateCtls.Any(m => m.IsEnabled && m.Failed);
                    allThermometerSucessfull = !TempMeterStateCtls.Any(m => m.IsEnabled && m.Failed);
                    allMeterFailed = MeterStateCtls.Where(m => m.IsEnabled).All(m => m.Failed);

                    if (anyMeterEnabled)
                    {
                        if (allMeterFailed)
                        {
                            CurrentProcessProgress.Aborted = true;

                            CurrentProcessProgress.DebugMessage(name + " failed at all METERS");
                        }

                        if (allMeterSucessful)
                        {
                            CurrentProcessProgress.DebugMessage("SUMMARY: ");
                            CurrentProcessProgress.DebugMessage(string.Format("{0} successful at all {1} Meters", name, MeterStateCtls.Count(a => a.IsEnabled)));
                        }

                        if (!allMeterSucessful && !allMeterFailed)
                        {
                            if (anyMeterEnabled)
                            {
                                CurrentProcessProgress.DebugMessage("SUMMARY:");

                                // An empty list is printed as 'None'.
                                if (string.IsNullOrEmpty(enabledAndFailedSlots))
                                {
                                    enabledAndFailedSlots = "None";
                                }
                                CurrentProcessProgress.DebugMessage(name + " failed at " + enabledAndFailedSlots);

                                if (string.IsNullOrEmpty(enabledAndSucessSlots))
                                {
                                    enabledAndSucessSlots = "None";
                                }
                                CurrentProcessProgress.DebugMessage(name + " successful at " + enabledAndSucessSlots);
                            }
                        }
                    }
                    // Thermometers are summarised even when every meter passed, and all enabled
                    // thermometers failing sets Aborted by itself.
                    if (anyThermoMeterEnabeld)
                    {
                        CurrentProcessProgress.DebugMessage("SUMMARY: ");
                        if (allEnabledThermometersFailed)
                        {
                            CurrentProcessProgress.Aborted = true;
                            CurrentProcessProgress.DebugMessage(name + " failed at all THERMOMETERS");
                        }

                        if (allThermometerSucessfull)
                        {
                            CurrentProcessProgress.DebugMessage(name + " successful at all THERMOMETERS");
                        }

                        if (!allThermometerSucessfull && !allEnabledThermometersFailed)
                        {
                            if (anyThermoMeterEnabeld)
                            {
                                if (string.IsNullOrEmpty(enabledAndFailedThermoSlots))
                                {
                                    enabledAndFailedThermoSlots = "None";
                                }
                                CurrentProcessProgress.DebugMessage(name + " failed at " + enabledAndFailedThermoSlots);

                                if (string.IsNullOrEmpty(enabledAndSucessThermoSlots))
                                {
                                    enabledAndSucessThermoSlots = "None";
                                }
                                CurrentProcessProgress.DebugMessage(name + " successful at " + enabledAndSucessThermoSlots);
                            }
                        }
                    }
                    // Any abort set above adds the failed-sequence lines after the summaries.
                    if (CurrentProcessProgress.Aborted)
                    {
                        CurrentProcessProgress.DebugMessage(name + " finished");
                        CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the step failed or cancellation is requested. In that case it marks
        /// the given control failed, or every enabled meter and thermometer when no control is
        /// given. Otherwise it returns false and changes nothing. For example, CheckAbort(true,
        /// ctl) after a cancel still marks ctl failed.
        /// </summary>
        public bool CheckAbort(bool resultFromAction, Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl ctl = null)
        {
            if (!resultFromAction || CurrentProcessProgress.CancellationSource.Token.IsCancellationRequested)
            {
                if (ctl != null)
                {
                    ctl.Failed = true;
                }
                else
                {
                    AllMeterStateCtrls().Where(e => e.IsEnabled).ToList().ForEach(f => f.Failed = true);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes at most two attempts. ret holds the last attempt's bytes, or null when both fail,
        /// and each attempt adds its own 100 ms pause.
        /// </summary>
        public bool ReadRegisterRetry(ZeroFlowGenesisMeter m, string displayName, string registerName, out byte[] ret)
        {
            var readOk = ReadRegister(m, displayName, registerName, out ret);
            if (!readOk)
            {
                readOk = ReadRegister(m, displayName, registerName, out ret);
            }
            return readOk;
        }

        /// <summary>
        /// Any exception from the meter read is caught and reported as false with ret set to null.
        /// The status label is set to the wait message and is not restored afterwards.
        /// </summary>
        public bool ReadRegister(ZeroFlowGenesisMeter m, string displayName, string registerName, out byte[] ret)
        {
            Thread.Sleep(100);
            CurrentProcessProgress.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterReadFinished(CurrentProcessProgress.Setting.Culture);
            bool lResult = false;
            CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register", m.Slot, "CC", m.PcbId);
            try
            {
                ret = m.ReadRegister(registerName);
                CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register successful", m.Slot, "CC", m.PcbId);
                lResult = true;
            }
            catch (Exception)
            {
                ret = null;
                CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register failed", m.Slot, "CC", m.PcbId);
                lResult = false;
            }
            return lResult;
        }

        /// <summary>
        /// CheckResult picks the meter's WriteRegisterSafe or WriteRegisterUnsafe. Exceptions from
        /// either are not caught here, and the outcome is logged with source CC and the meter's
        /// slot.
        /// </summary>
        public bool WriteRegisterSafe<T>(ZeroFlowGenesisMeter m, string displayName, string registerName, T Value, bool CheckResult = true)
        {
            Thread.Sleep(100);
            CurrentProcessProgress.DebugMessage(string.Format("Writing {0} to '{1}'-register", Value, displayName), m.Slot, "CC", m.PcbId);
            bool lResult = false;
            if (CheckResult)
            {
                lResult = m.WriteRegisterSafe<T>(registerName, Value);
            }
            else
            {
                lResult = m.WriteRegisterUnsafe<T>(registerName, Value);
            }
            if (lResult)
            {
                CurrentProcessProgress.DebugMessage(string.Format("Writing {0} to '{1}'-register successful", Value, displayName), m.Slot, "CC", m.PcbId);
            }
            else
            {
                CurrentProcessProgress.DebugMessage(string.Format("Writing {0} to '{1}'-register failed", Value, displayName), m.Slot, "CC", m.PcbId);
            }
            // For exactly this display name, the return value is replaced by the result of an
            // unchecked write of 6 to GENESISFLOW_LedMode. The first write's result is still
            // logged but no longer decides what is returned.
            if (displayName == "WorkAround TriggerIdle")
            {
                lResult = m.WriteRegisterUnsafe<int>("GENESISFLOW_LedMode", 6);
            }
            return lResult;
        }
    }
}
