/*
 * Builds the login work for one pre-adjustment step as a list of unstarted tasks, which StartWork
 * returns. Tasks for temperature flange controls come first, followed by one task per enabled
 * meter; each meter task sleeps in proportion to its position, so the logins are spread out.
 * Flange tasks can log in with a password read from a JSON file and then set the flange's
 * temperature source. Meter tasks retry the login and record the outcome in LoginFailed and Failed
 * on each control. A failed flange login sets Aborted on the shared ProcessProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Newtonsoft.Json;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class LoginProcess : BaseProcess
    {
        public LoginProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS) : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            return Login(CurrentProcessProgress);
        }

        private List<Task> Login(ProcessProgress pp)
        {
            // LoginFailed is cleared on enabled meters before any task runs, so a failure flag
            // from an earlier run does not remain.
            List<MeterStateControl> enabledMeters = MeterStateCtls.Where(e => e.IsEnabled).ToList();
            enabledMeters.ForEach(lf => lf.LoginFailed = false);
            List<Task> listOfLoginTask = new List<Task>();
            foreach (MeterStateControl tempmeterctl in TempMeterStateCtls)
            {
                listOfLoginTask.Add(new Task<bool>(() =>
                {
                    if (pp.Setting.GetTempUseTempFlansh())
                    {
                        // Reads TempFlansch.json from the Genesis folder under ApplicationData; an
                        // entry whose Slot matches this control replaces its override password and
                        // PCB id. A missing file, a null list or no matching entry leaves the
                        // current overrides as they are.
                        string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Genesis\\", "TempFlansch.json");
                        if (File.Exists(filepath))
                        {
                            string json = File.ReadAllText(filepath);
                            List<TempFlanschPaswordItem> origList = JsonConvert.DeserializeObject<List<TempFlanschPaswordItem>>(json);
                            if (origList != null)
                            {
                                TempFlanschPaswordItem slotEntry = origList.FirstOrDefault(x => x.Slot == tempmeterctl.Slot);
                                if (slotEntry != null)
                                {
                                    tempmeterctl.OverridePassword = slotEntry.Password;
                                    tempmeterctl.OverridePcbId = slotEntry.PcbID;
                                    pp.DebugMessage($"Fixed Tempflansch on Slot {tempmeterctl.Slot} OverridePcbId {tempmeterctl.OverridePcbId}\n");
                                }
                            }
                        }
                        // Without an override password, the parameterless Login is used.
                        bool loginsuccess = string.IsNullOrEmpty(tempmeterctl.OverridePassword) ? tempmeterctl.Meter.Login() : tempmeterctl.Meter.Login(tempmeterctl.OverridePassword);

                        // A failed first attempt gets one more try the same way. A second
                        // failure sets Aborted but does not return, so the register writes and
                        // temperature setup below still run.
                        if (!loginsuccess&&!(string.IsNullOrEmpty(tempmeterctl.OverridePassword) ? tempmeterctl.Meter.Login() : tempmeterctl.Meter.Login(tempmeterctl.OverridePassword)))
                        {
                            pp.DebugMessage("Login to Flansch failed");
                            pp.Aborted = true;
                        }

                        Thread.Sleep(100);
                        pp.DebugMessage($"Load Temp {tempmeterctl.Slot} with {MeterStateControl.TempMode.CalcTof}\n");
                        tempmeterctl.Meter.WriteRegister(Register.Genesisflow.TriggerIdle, 0);
                        tempmeterctl.Meter.WriteRegister(Register.Genesisflow.LedMode, 6);
                        tempmeterctl.Meter.WriteRegister(Register.Genesisflow.SampleRate, 10);
                        // If starting the watch in CalcTof mode throws, the flange falls back to
                        // Hand mode; an exception from that second call is not caught here.
                        try
                        {
                            tempmeterctl.StartTempWatch(MeterStateControl.TempMode.CalcTof);
                        }
                        catch (Exception e)
                        {
                            pp.DebugMessage("Load Temp error use hand insted");
                            pp.DebugMessage(e.Message);
                            pp.DebugMessage($"Load Temp {tempmeterctl.Slot} with {MeterStateControl.TempMode.Hand}\n");
                            tempmeterctl.StartTempWatch(MeterStateControl.TempMode.Hand);
                        }
                    }
                    else
                    {
                        // With the flange setting off, there is no login and no register write,
                        // only Hand mode.
                        pp.DebugMessage($"Load Temp {tempmeterctl.Slot} with {MeterStateControl.TempMode.Hand}\n");
                        tempmeterctl.StartTempWatch(MeterStateControl.TempMode.Hand);
                    }
                    // Both branches end here, with temperature 0 and input disabled, and the task
                    // returns true even when Aborted was set.
                    tempmeterctl.SetTemperature(0M);
                    tempmeterctl.DisableTemperatureinput(true);
                    return true;
                }));
            }
            int delay = 1000;
            foreach (MeterStateControl meterctl in enabledMeters)
            {
                // Each meter waits delay times the number of tasks created before its own,
                // so the logins are staggered.
                int order = listOfLoginTask.Count;
                listOfLoginTask.Add(new Task<bool>(() =>
                {
                    // With two flange tasks, the first meter has order 2 and waits 2000 ms, and
                    // the next meter waits 3000 ms.
                    Thread.Sleep(delay * order);
                    bool success = false;
                    // Up to three attempts are made; a plain false waits 100 ms before the next
                    // try, while an exception is logged and retried at once.
                    for (int index = 0; index < 3; index++)
                    {
                        pp.DebugMessage("Performing " + ProcessName + " procedure\n");
                        try
                        {
                            success = string.IsNullOrEmpty(meterctl.OverridePassword) ? meterctl.Meter.Login() : meterctl.Meter.Login(meterctl.OverridePassword);
                            if (success)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                        catch (Exception e)
                        {
                            pp.DebugMessage("Error on " + ProcessName + " procedure\n");
                            pp.DebugMessage("Error " + e.Message + "\n");
                        }
                    }
                    // A null Meter makes every Login attempt throw and be caught, so success stays
                    // false; the serial number and action text are skipped.
                    if (meterctl.Meter != null)
                    {
                        meterctl.Meter.SerialNumber = meterctl.Srn;
                        meterctl.Meter.CurrentActionText = "PreAdjustment";
                    }
                    meterctl.LoginFailed = !success;
                    meterctl.Failed = !success;
                    if (!success)
                    {
                        // Meter?.PcbId handles a null Meter on failure; the success branch can
                        // dereference Meter directly because a login returned true.
                        pp.DebugMessage(ProcessName + " procedure failed", meterctl.Slot, "APP", meterctl.Meter?.PcbId);
                    }
                    else
                    {
                        pp.DebugMessage(ProcessName + " procedure successful", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                    }
                    // Each meter task holds one more delay after logging its result before it
                    // completes.
                    Thread.Sleep(delay);
                    return success;
                }));
            }
            return listOfLoginTask;
        }
    }
}
