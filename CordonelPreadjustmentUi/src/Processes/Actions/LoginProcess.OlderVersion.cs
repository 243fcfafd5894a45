/*
 * Returns unstarted login tasks, one per temperature meter control and one per enabled meter
 * control, so the caller decides when to start and await them. Temperature tasks start temperature
 * watching in a mode chosen by the TempMan setting, then set the temperature to 0 and disable its
 * input. Meter tasks wait a staggered delay and try logging in up to three times. They then stamp
 * the serial number and action text on the meter and record the outcome in LoginFailed and Failed.
 */
using CordonelPreadjustmentUi.Processes.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class LoginProcess : BaseProcess
    {
        public LoginProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage,
                             int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            return Login(CurrentProcessProgress);
        }

        /// <summary>
        /// Performs the login procedure on all present slots.
        /// </summary>
        /// <param name="pp">The model with which the results are associated</param>
        /// <returns>A list with tasks. The tasks might have an exception.</returns>
        private List<Task> Login(ProcessProgress pp)
        {
            var activeCtls = MeterStateCtls.Where(e => e.IsEnabled == true).ToList();
            // Resets the flag on every enabled control first, so a failure from an earlier run
            // does not carry over into this one.
            activeCtls.ForEach(lf => lf.LoginFailed = false);

            List<Task> listOfLoginTask = new List<Task>();

            foreach (var tempmeterctl in TempMeterStateCtls)
            {
                listOfLoginTask.Add(new Task<bool>(() =>
                    {
                        // TempMan false selects TempMode.CalcTof, and true selects TempMode.Hand.
                        if (pp.Setting.TempMan == false)
                        {
                            pp.DebugMessage(String.Format("Load Temp {0} with {1}\n", tempmeterctl.Slot, MeterStateControl.TempMode.CalcTof));
                            tempmeterctl.StartTempWatch(MeterStateControl.TempMode.CalcTof);
                        }
                        else
                        {
                            pp.DebugMessage(String.Format("Load Temp {0} with {1}\n", tempmeterctl.Slot, MeterStateControl.TempMode.Hand));
                            tempmeterctl.StartTempWatch(MeterStateControl.TempMode.Hand);
                        }
                        tempmeterctl.SetTemperature(0, true);
                        tempmeterctl.DisableTemperatureinput(true);
                        return true;
                    }));
            }
            // One second is the unit for both the staggered start and the trailing pause in each
            // meter task.
            int delay = 1000;
            foreach (var meterctl in activeCtls)
            {
                // Each iteration gets its own local, so every closure keeps the index its task has
                // in the returned list.
                int order = listOfLoginTask.Count;
                listOfLoginTask.Add(new Task<bool>(() =>
                {
                    // The list count is taken when the task is created, so the logins are
                    // staggered. For example, 2 temperature meters and 3 meters wait 2000, 3000
                    // and 4000 ms.
                    System.Threading.Thread.Sleep(delay * order);

                    bool res = false;
                    // Up to three attempts are made. A true result ends the loop at once, and a
                    // false one waits 100 ms before the next try. An exception is logged and
                    // retried immediately, because the pause sits inside the try.
                    for (int i = 0; i < 3; i++)
                    {
                        pp.DebugMessage("Performing " + ProcessName + " procedure\n");
                        try
                        {
                            // A non-empty override password is passed to the login; otherwise the
                            // meter's argument-free login is used.
                            res = string.IsNullOrEmpty(meterctl.OverridePassword) ? meterctl.Meter.Login() : meterctl.Meter.Login(meterctl.OverridePassword);
                            if (res) break;
                            System.Threading.Thread.Sleep(100);
                        }
                        catch (Exception ex)
                        {
                            pp.DebugMessage("Error on " + ProcessName + " procedure\n");
                            pp.DebugMessage("Error " + ex.Message + "\n");
                        }
                    }
                    // If Meter is null, every login attempt throws inside the try and is caught,
                    // so res stays false and control reaches here.
                    if (meterctl.Meter != null)
                    {
                        meterctl.Meter.SerialNumber = meterctl.Srn;
                        meterctl.Meter.CurrentActionText = "PreAdjustment";
                    }

                    string tmp_slot = meterctl.Slot.ToString(pp.Setting.Culture);

                    meterctl.LoginFailed = !res;
                    meterctl.Failed = !res;

                    if (res == false)
                    {
                        // Meter can be null on this branch, hence the null-conditional PcbId. The
                        // success branch dereferences Meter directly because a true result
                        // required a usable Meter.
                        pp.DebugMessage(ProcessName + " procedure failed", meterctl.Slot, "APP", meterctl.Meter?.PcbId);
                    }
                    else
                    {
                        pp.DebugMessage(ProcessName + " procedure successful", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                    }
                    // Each meter task holds for another second after its login before completing.
                    System.Threading.Thread.Sleep(delay); 
                    return res;
                }));
            }
            return listOfLoginTask;
        }
    }
}
