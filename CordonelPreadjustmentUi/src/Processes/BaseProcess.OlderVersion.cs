/*
 * Provides the shared run and evaluation logic for each test step. StartProcess stores the meter
 * and thermometer controls and the shared ProcessProgress, then asks the subclass for its
 * unstarted tasks through StartWork and starts them. A watcher task then polls until all of them
 * complete or cancellation is requested. On completion, GetSequenceResult reads each enabled
 * control's Failed flag, logs a summary and sets Aborted on ProcessProgress. CheckAbort,
 * ReadRegister and WriteRegisterSafe are helpers for subclasses; they log through the same
 * ProcessProgress and can mark controls failed.
 */
using Logic.ProductionToProductMapper.Cordonel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CordonelPreadjustmentUi.Processes.Itinerary;
using CordonelPreadjustmentUi.Helper;
using PreAdjustmentControl;
using CordonelPreadjustmentUi.Parameters;
using Jaltelio.Common.Hardware.WaterMeter.Genesis;
namespace CordonelPreadjustmentUi.Processes
{
    /// <summary>
    /// BaseProcess is an abstract class for specific cordonel proceduers.
    /// </summary>
    public abstract class BaseProcess : IProcess
    {
        /// <summary>
        /// Set by StartProcess; the helpers below dereference it, so they cannot be used before a
        /// process has been started.
        /// </summary>
        public ProcessProgress CurrentProcessProgress;
        internal readonly string ProcessName;

        public readonly StatusPanelItems PanelState;

        public readonly string FailedMessage;
        public readonly string PerformMessage;
        public readonly Int32 ExpectedTimeS;
        /// <summary>
        /// Set at construction and reset when StartProcess runs, so it holds the latest start.
        /// </summary>
        public DateTimeOffset StartTime;

        public abstract List<Task> StartWork();

        public BaseProcess(string processName, StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS = null)
        {
            this.ProcessName = processName;
            this.PanelState = panelState;
            this.FailedMessage = failedMessage;
            this.PerformMessage = performMessage;
            this.StartTime = DateTimeOffset.UtcNow;

            // A null expected time is stored as 0.
            this.ExpectedTimeS = (expectedTimeS.HasValue) ? (Int32)expectedTimeS : 0;
        }
        
        /// <summary>
        /// contorls for normal and temperatur devices
        /// </summary>
        internal List<MeterStateControl> MeterStateCtls = new List<MeterStateControl>();
        internal List<MeterStateControl> TempMeterStateCtls = new List<MeterStateControl>();
        /// <summary>
        /// Contorl for all devices
        /// </summary>
        /// <returns></returns>
        internal List<MeterStateControl> AllMeterStateCtrls()
        {
            // Returns a fresh list, meters first then thermometers. The controls in it are the
            // same objects, so setting Failed through this list changes the entries of the stored
            // lists.
            var ret = new List<MeterStateControl>();
            ret.AddRange(MeterStateCtls);
            ret.AddRange(TempMeterStateCtls);
            return ret;
        }
        /// <summary>
        /// Runs one step without blocking: it returns pp at once while the step's tasks and the
        /// watcher run in the background. pp.IsBusy is set false only after a normal completion.
        /// The lists passed in are kept by reference and replace any earlier ones.
        /// </summary>
        public ProcessProgress StartProcess(ProcessProgress pp, List<MeterStateControl> MeterCtsl, List<MeterStateControl> TempMeterCtls)
        {
            var listOfProcessTasks = new List<Task>();

            try
            {
                this.StartTime = DateTimeOffset.UtcNow;
                // The controls must be assigned before StartWork, since subclasses read them while
                // building their tasks.
                this.MeterStateCtls = MeterCtsl;
                this.TempMeterStateCtls = TempMeterCtls;
                this.CurrentProcessProgress = pp;



                pp.Bubbles = true;
                pp.StatusLabel = PerformMessage;

                pp.DebugMessage(ProcessName + " procedure started", null, "APP");
                try
                {
                    // If StartWork throws, the empty list is kept and every enabled control is
                    // marked failed, so the waiting task goes straight to a failed summary.
                    listOfProcessTasks = StartWork(); // Hier wird die Start Work gestartet
                }
                catch (Exception ex)
                {
                    pp.DebugMessage(string.Format("Error on Start Work ex:{0}", ex));
                    // With false as the result, CheckAbort marks every enabled control failed
                    // without looking at the cancellation token.
                    CheckAbort(false);
                }

                // This works and starts the process


                listOfProcessTasks.ForEach(t => t.Start());
            }
            catch (Exception ex)
            {
                // Only failures outside StartWork reach this handler, for example when a task
                // returned by StartWork cannot be started.
                throw new ApplicationException("Error on prepare process start", ex);
            }


            // Polls every 5 ms for all step tasks to complete, and checks for cancellation on each
            // pass.
            var continueTask = new Task(() =>
            {
                try
                {
                    while (!listOfProcessTasks.All(t => t.IsCompleted))
                    {
                        // On cancellation the watcher returns without a summary; IsBusy and
                        // Aborted keep their previous values.
                        if (pp.CancellationSource != null && pp.CancellationSource.IsCancellationRequested)
                        {
                            // IMPORTANT!!! no ShutDown in OnPreAdjustmentFinished(this.CurrentProcessProgress);
                            // because of cancelling by user!!
                            return;
                        }

                        Thread.Sleep(5);
                    }

                    // Task results are not read here; the summary depends only on the controls'
                    // Failed flags.
                    this.GetSequenceResult(this.ProcessName + " sequence");
                    pp.IsBusy = false;
                }
                catch (Exception ex)
                {
                    // An exception thrown here only faults continueTask, which is neither returned
                    // nor awaited, so it does not reach the caller.
                    throw new ApplicationException("Error on waiting for completition", ex);
                }
            });

            continueTask.Start();

            return pp;
        }

        

        /// <summary>
        /// Returns false when the container's seconds since its last update are negative or exceed
        /// the setting's AmpTestActivityCheckInverval. For example, with an interval of 10, an
        /// update 12 seconds ago gives false and one 3 seconds ago gives true.
        /// </summary>
        public bool ActivityCheck(ProcessProgress pp, ActivityCheckMultiPathDataLogContainer<List<double>> listOfTotalTimeOfFlightSPerPath, int seconds)
        {
            if ((listOfTotalTimeOfFlightSPerPath.GetSecondsSinceLastUpdate() < 0 ||
                listOfTotalTimeOfFlightSPerPath.GetSecondsSinceLastUpdate() > pp.Setting.AmpTestActivityCheckInverval))
            {
                return false;
            }

            return true;
        }


        //Helper
        public void GetSequenceResult(string name)
        {

            // Builds the step summary from the controls' Enabled, IsEnabled and Failed flags.
            // Aborted ends true when no meter is enabled, when every enabled meter failed, or when
            // every enabled thermometer failed. Aborted is reset first so that a previous step's
            // result cannot carry over.
            CurrentProcessProgress.Aborted = false;
            bool ZeroEnabledMeters = true;
            bool hasEnabledMeters = false;
            bool hasEnabledTemps = false;
            bool allMeterFailed = true;
            bool failedAtatSomeMeter = true;
            bool failedAtatAllMeter = true;
            bool failedAtatAllTemp = true;
            bool failedAtatSomeTemp = true;

           
            string meterOk = string.Empty;
            string meterFailed = string.Empty;
            string tempOk = string.Empty;
            string tempFailed = string.Empty;

            //zero meter?

            ZeroEnabledMeters = !MeterStateCtls.Any(m => m.IsEnabled);
            hasEnabledMeters = MeterStateCtls.Any(m => m.IsEnabled);
            allMeterFailed = AllMeterStateCtrls().Where(e => e.Enabled).All(f => f.Failed);
            failedAtatSomeMeter = !allMeterFailed;
            failedAtatAllMeter = MeterStateCtls.Where(e => e.Enabled).All(f => f.Failed);
            failedAtatAllTemp = TempMeterStateCtls.Where(e => e.Enabled).All(f => f.Failed);

            hasEnabledTemps = TempMeterStateCtls.Any(e => e.Enabled);
            failedAtatSomeTemp = !failedAtatAllTemp;

            // This returns before thermometers are considered, so a run with only thermometers
            // enabled is always reported as aborted.
            if (ZeroEnabledMeters)
            {
                CurrentProcessProgress.DebugMessage("\tAPPLICATION:\t\t No device enabled");
                CurrentProcessProgress.DebugMessage("\tAPPLICATION:\t\t ZEROFLOW CALIBRATION sequence failed");
                CurrentProcessProgress.Aborted = true;
                return;
            }

            //failed at some or all?
            hasEnabledMeters = MeterStateCtls.Any(m => m.IsEnabled);

            hasEnabledTemps = TempMeterStateCtls.Any(m => m.IsEnabled);

            if (hasEnabledMeters || hasEnabledTemps)
            {

                // If every enabled meter failed, the step aborts, raises the forced failure
                // message and skips the detailed summary.
                allMeterFailed = MeterStateCtls.Where(m => m.IsEnabled).All(m => m.Failed);

                if (allMeterFailed)
                {
                    CurrentProcessProgress.Aborted = true;
                    CurrentProcessProgress.DebugMessage(name + " failed!");
                    CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");

                    CurrentProcessProgress.ForceFailedMessage();
                    return;
                }
            }

            if (!hasEnabledMeters)
            {
                CurrentProcessProgress.Aborted = true;
                CurrentProcessProgress.DebugMessage("No METER enabled");
                CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");
                return;
            }

            foreach (var meter in this.MeterStateCtls)
            {
                if (meter.IsEnabled && !meter.Failed)
                {
                    // Builds the slot list by appending. For example, OK meters in slots 1 and 3
                    // give " Meter 1 " and a line break, followed by " Meter 3 " and another line
                    // break.
                    meterOk = string.Format("{0} Meter {1} {2}", meterOk, meter.Slot, Environment.NewLine);
                }
                if (meter.IsEnabled && meter.Failed)
                {
                    meterFailed = string.Format("{0} Meter {1} {2}", meterFailed, meter.Slot, Environment.NewLine);
                }
            }

            foreach (var meter in this.TempMeterStateCtls)
            {
                if (meter.IsEnabled && !meter.Failed)
                {
                    tempOk = string.Format("{0} Thermometer {1} {2}", tempOk, meter.Slot, Environment.NewLine);
                }
                if (meter.IsEnabled && meter.Failed)
                {
                    tempFailed = string.Format("{0} Thermometer {1} {2}", tempFailed, meter.Slot, Environment.NewLine);
                }
            }

            // Despite its name, this is true when no enabled meter failed, which is the
            // all-successful case below.
            failedAtatSomeMeter = !MeterStateCtls.Any(m => m.IsEnabled && m.Failed);
            // True when every enabled meter failed; if at least one enabled meter passed, it is
            // false.
            failedAtatAllMeter = !MeterStateCtls.Where(m => m.IsEnabled).All(m => !m.Failed);
            // Likewise true when no enabled thermometer failed.
            failedAtatSomeTemp = !TempMeterStateCtls.Any(m => m.IsEnabled && m.Failed);

            if (hasEnabledMeters)
            {
                if (failedAtatAllMeter)
                {
                    CurrentProcessProgress.Aborted = true;
                    CurrentProcessProgress.DebugMessage(name + " failed at all METERS");
                }

                if (failedAtatSomeMeter)
                {
                    CurrentProcessProgress.DebugMessage("SUMMARY: ");
                    CurrentProcessProgress.DebugMessage(string.Format("{0} successful at all {1} Meters", name, MeterStateCtls.Count(a => a.IsEnabled)));
                }

                // Both flags false means a mix: some enabled meters failed and some passed, so
                // both slot lists are logged, with "None" standing in for an empty one.
                if(!failedAtatSomeMeter && !failedAtatAllMeter)
                {
                    if (hasEnabledMeters)
                    {


                        CurrentProcessProgress.DebugMessage("SUMMARY:");
                        if (string.IsNullOrEmpty(meterFailed))
                        {
                            meterFailed = "None";

                        }

                        CurrentProcessProgress.DebugMessage(name + " failed at " + meterFailed);
                        if (string.IsNullOrEmpty(meterOk))
                        {
                            meterOk = "None";

                        }

                        CurrentProcessProgress.DebugMessage(name + " successful at " + meterOk);
                    }
                }
            }

            if (hasEnabledTemps)
            {
                CurrentProcessProgress.DebugMessage("SUMMARY: ");
                // Thermometers are evaluated like meters, but an all-failed result here sets
                // Aborted without returning early.
                if (failedAtatAllTemp)
                {
                    CurrentProcessProgress.Aborted = true;

                    CurrentProcessProgress.DebugMessage(name + " failed at all THERMOMETERS");
                }

                if (failedAtatSomeTemp)
                {
                    CurrentProcessProgress.DebugMessage(name + " successful at all THERMOMETERS");
                }

                if (!failedAtatSomeTemp && !failedAtatAllTemp)
                {
                    if (hasEnabledTemps)
                    {



                        if (string.IsNullOrEmpty(tempFailed))
                        {
                            tempFailed = "None";

                        }

                        CurrentProcessProgress.DebugMessage(name + " failed at " + tempFailed);
                        if (string.IsNullOrEmpty(tempOk))
                        {
                            tempOk = "None";

                        }

                        CurrentProcessProgress.DebugMessage(name + " successful at " + tempOk);
                    }
                }
            }

            // At this point Aborted can only have been set by all enabled thermometers failing,
            // because the other abort paths returned earlier.
            if (CurrentProcessProgress.Aborted)
            {
                CurrentProcessProgress.DebugMessage(name + " finished");
                CurrentProcessProgress.DebugMessage("ZEROFLOW CALIBRATION sequence failed");
            }
        }

        /// <summary>
        /// Check cancel, resultFromAction return
        /// </summary>
        /// <param name="resultFromAction"></param>
        /// <param name="ctl"></param>
        /// <returns></returns>
        public bool CheckAbort(bool resultFromAction, MeterStateControl ctl = null)
        {
            // Returns true when the step should stop, that is when resultFromAction is false or
            // cancellation was requested. The token is checked only when the result is true. The
            // given control is marked failed, or every enabled control when none is given.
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
        /// Read Register
        /// </summary>
        /// <param name="m"></param>
        /// <param name="displayName"></param>
        /// <param name="registerName"></param>
        /// <param name="ret"></param>
        /// <returns></returns>
        public bool ReadRegister(ZeroFlowGenesisMeter m, string displayName, string registerName, out byte[] ret)
        {
            // Shows a waiting message in the status label before the read; the label is not reset
            // afterward.
            this.CurrentProcessProgress.StatusLabel = PredefinedMessages.WaitUntilRegisterReadFinished(CurrentProcessProgress.Setting.Culture);
            var result = false;

            this.CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register", m.Slot, "CC", m.PcbId);

            try
            {
                // Any exception from the meter read is logged and turned into false with ret set
                // to null, so callers must check the result before using ret.
                ret = m.ReadRegister(registerName);
                this.CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register successful", m.Slot, "CC", m.PcbId);

                result = true;
            }
            catch (Exception)
            {
                ret = null;
                this.CurrentProcessProgress.DebugMessage("Reading '" + displayName + "'-register failed", m.Slot, "CC", m.PcbId);

                result = false;
            }

            return result;


        }
        /// <summary>
        /// Sicheres Schreiben eines Registers.
        /// Bit gibt an ob das Register überprüft werden soll
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="m"></param>
        /// <param name="displayName"></param>
        /// <param name="registerName"></param>
        /// <param name="Value"></param>
        /// <param name="CheckResult"></param>
        /// <returns></returns>
        public bool WriteRegisterSafe<T>(ZeroFlowGenesisMeter m, string displayName, string registerName, T Value, bool CheckResult = true)
        {
            this.CurrentProcessProgress.DebugMessage("Writing " + Value + " to '" + displayName + "'-register", m.Slot, "CC", m.PcbId);
            Boolean result = false;

            if(CheckResult)
            {
                // CheckResult only picks which meter write method is called; both report success
                // as a bool.
                result = m.WriteRegisterSafe<T>(registerName, Value);
            }
            else
            {
                result = m.WriteRegisterUnsafe<T>(registerName, Value);
            }

            

            if(result)
            {
                this.CurrentProcessProgress.DebugMessage("Writing " + Value + " to '" + displayName + "'-register successful", m.Slot, "CC", m.PcbId);
            }
            else
            {
                this.CurrentProcessProgress.DebugMessage("Writing " + Value + " to '" + displayName + "'-register failed", m.Slot, "CC", m.PcbId);
            }

            return result;
        }
    }
}
