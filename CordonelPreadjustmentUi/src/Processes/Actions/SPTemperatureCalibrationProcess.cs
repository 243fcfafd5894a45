/*
 * Calibrates each enabled meter's temperature register against a reference temperature. StartWork
 * itself blocks on a settling countdown and then sets the reference. The reference is either the
 * average of plausible enabled flange readings, or manual entry with a handler that re-averages
 * the flange controls when one changes. It returns one unstarted outer task. That task waits for
 * the user's temperature selection, can apply a pushed bench temperature, and locks all inputs. It
 * then runs one inner task per meter, which writes the fixed-point calibration value and runs a
 * ten-second activity check. The inner task also compares the meter's recorded temperature with
 * the reference and starts temperature watching. The outer task waits for every inner task and
 * reports each failure through CheckAbort.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Logic.ProductionToProductMapper;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;
using Timer = System.Timers.Timer;

#endregion

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class SPTemperatureCalibrationProcess : BaseProcess
    {
        public SPTemperatureCalibrationProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, 
            string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }


        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }
        /// <summary>
        /// The countdown and flange reading below run synchronously on the calling thread before
        /// any task exists.
        /// </summary>
        private List<Task> doWorkProcess(CordonelPreadjustmentUi.Processes.Itinerary.ProcessProgress pp)
        {
            // Wait some seconds


            
            for (var i = pp.Setting.OffsetTestSettlingTime; i >= 0; i--)
            {
                pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(pp.Setting.Culture) + i.ToString(pp.Setting.Culture);
                Thread.Sleep(1000);

            }


            // Snapshot of enabled meters; its order is reused later to match each inner task to
            // its meter by index.
            var MetersToProcess = MeterStateCtls.Where(e => e.IsEnabled).ToList();
            var lstTempResults = new List<Task>();

            pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilTemperatureAcquisitionFinished(pp.Setting.Culture);
            
#region Read Temp from Flange
            // Stays false when the flange branch is skipped, which sends control into the manual
            // path below.
            var tempOkFromFlange = false;
            if (pp.Setting.GetTempUseTempFlansh() || TempMeterStateCtls.Any(a => a.IsEnabled))
            {
                tempOkFromFlange = false;
                decimal acc = 0;
                int validFlangeCount = 0;
                var enabledFlanges = TempMeterStateCtls.Where(a => a.IsEnabled).ToList();
                foreach (var t in enabledFlanges)
                {
                    var flangeTemperature = t.GetTemperature();
                    // Readings of 5 or less, or exactly 25, are treated as invalid. E.g. flanges
                    // at 21.4, 25 and 22.0 average to 21.7.
                    if (flangeTemperature > 5 && flangeTemperature != 25)
                    {
                        acc += t.GetTemperature();
                        validFlangeCount++;
                        tempOkFromFlange = true;
                    }
                }
                // With no valid flange, a blocking message box asks for manual entry, and the
                // manual path below also runs because tempOkFromFlange is false.
                if (validFlangeCount == 0)
                {
                    MessageBox.Show("Fehler beim auslesen der TemperaturFlansche. Bitte per Hand eingeben");
                    tempOkFromFlange = false;
                    pp.RequestTempretureSelection(); // Set Preset Value from Request Dialog
                }
                else
                {
                    acc = acc / validFlangeCount;
                    foreach (var m in MetersToProcess)
                    {
                        m.SetTemperature(acc, true);
                    }
                }
            }
#endregion


            // Manual path: meters and flange controls are reset to 0, a preset is requested, and a
            // change on any flange re-averages them.
            if (tempOkFromFlange == false)
            {
                foreach (var m in MetersToProcess)
                {
                    m.SetTemperature(0, true);
                }
                pp.RequestTemperatur(); // Set Preset Value
                foreach (var tempMeterStateCtl in TempMeterStateCtls)
                {
                    tempMeterStateCtl.SetTemperature(0, true);
                    // One handler is attached per flange control, so editing any of them pushes a
                    // fresh average to every meter being processed.
                    tempMeterStateCtl.OnTempretureChangedHandler += (sender, d) =>
                    {

                        decimal acc = 0;
                        // Averages the enabled flange controls; a disabled one keeps its 0. With
                        // none enabled, every flange control counts. The count cannot be zero
                        // here because this handler is only attached inside the loop over these
                        // controls.
                        var flanges = TempMeterStateCtls.Where(a => a.IsEnabled).ToList();
                        if (flanges.Count == 0)
                            flanges = TempMeterStateCtls;
                        foreach (var flange in flanges)
                        {
                            acc += flange.GetTemperature();
                        }
                        acc = acc / flanges.Count;
                        foreach (var m in MetersToProcess)
                        {
                            m.SetTemperature(acc, true);
                        }
                    };
                }
            }

            pp.DebugMessage(@"Performing " + ProcessName + @" procedure");
            // Task for read Temperature sensors
            lstTempResults.Add(new Task<bool>((() =>
            {
                // Blocks until TempretureSelected becomes true, polling every 100 ms with no time
                // limit.
                pp.RequestTempretureSelection(); // Wait for Request Dialog
                while (!pp.TempretureSelected)
                {
                    Thread.Sleep(100);
                }


                // When enabled and a value was pushed, the bench temperature overrides every
                // meter's value.
                if (pp.Setting.GetTempUsePtOverSps() == true)
                {
                    if (pp.PushedTestBenchTemp != null)
                    {
                        foreach (MeterStateControl t in MetersToProcess)
                        {
                            t.SetTemperature(Convert.ToDecimal(pp.PushedTestBenchTemp.Value), true);
                        }
                    }
                }

                List<Task<bool>> lstTempResultsCalib = new List<Task<bool>>();
                // Disable all input for temperature
                foreach (var t in MetersToProcess)
                {
                    t.DisableTemperatureinput(true);
                }
                foreach (var t in TempMeterStateCtls)
                {
                    t.DisableTemperatureinput(true);
                }
                
                foreach(var meterctl in MetersToProcess){
                    // One inner task per meter; it captures this iteration's control.
                    lstTempResultsCalib.Add(new Task<bool>((() =>
                    {
                        // Read Temperature
                        var userTempInput = meterctl.GetTemperature();
                        // 25, 1.0 and 0 count as unset defaults, and 0 is exactly what the manual
                        // path writes before entry.
                        if (userTempInput == 25 || userTempInput == 1.0m || userTempInput == 0)
                        {
                            //Fehler
                            pp.DebugMessage(@"Temperature check failed - default", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                            return false;
                        }
                        // Fixed-point with 4096 steps per degree, truncated: 21.5 gives 88064. A
                        // negative input overflows the uint conversion and faults the task.
                        uint calibTemp = (uint)((userTempInput * 4096));
                        // Write to Register
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                        bool success = WriteRegisterSafe<uint>(meterctl.Meter, "Temperature calibration", Register.Genesisflow.ToFTempCalibrate, calibTemp);
                        // Every early exit via CheckAbort returns the current success value.
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }

                        meterctl.Meter.calibrationResult.AddAdditionalLog("Temperature calibration Register", calibTemp.ToString());
                        meterctl.Meter.calibrationResult.AddAdditionalLog("Temperature calibration Origin", userTempInput.ToString());


                        // Clears the time-of-flight list and records so the activity check sees
                        // only fresh data.
                        meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());

                        meterctl.Meter.CurrentRecords.Clear();
                        meterctl.Meter.logAmpTest = true;    //Enable logging

                        const int activityCheckSeconds = 10;
                        // Ten checks one second apart, each given its index z.
                        for (var z = 0; z < activityCheckSeconds; z++)
                        {
                            success = ActivityCheck(pp, meterctl.Meter.listOfTotalTimeOfFlightSPerPath, z);
                            if (CheckAbort(success, meterctl))
                            {
                                pp.DebugMessage("Activity check failed", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                                return success;
                            }

                            pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitSeconds(z, pp.Setting.Culture) ?? "";
                            Thread.Sleep(1000); // wait a second
                        }
                        // Cleared again, so only records arriving during the following one-second
                        // sleep are averaged.
                        meterctl.Meter.CurrentRecords.Clear();
                        meterctl.Meter.logAmpTest = true;    //Enable logging   
                        System.Threading.Thread.Sleep(1000);

                        List<CalibrationRecord> records = meterctl.Meter.CurrentRecords.ToList();
                        if (records.Any())
                        {
                            decimal meterTemp = (decimal)records.Average(a => a.TemperatureDegC);
                            System.Text.StringBuilder output = new System.Text.StringBuilder();

                            output.AppendLine(string.Format("Ref. temp = {0}°C vs. Meter temp = {1}°C   at {2}", Math.Round(userTempInput, 2).ToString("00.00", pp.Setting.Culture), meterTemp, meterctl.Meter.Slot));

                            // E.g. reference 21.50, meter 22.10 and limit 0.5: the difference of
                            // 0.60 exceeds the limit and the check fails.
                            if (Math.Abs(userTempInput - meterTemp) > (decimal)pp.Setting.TempDeviationLimit)
                            {
                                // Temperature offset measurement failed
                                // Offset is to big.
                                pp.DebugMessage("Temperature check failed", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                                success = false;
                            }
                            if (CheckAbort(success, meterctl))
                            {
                                return success;
                            }

                            pp.DebugMessage("Temperature check OK", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                            // Get new TOF offset3 value
                            success = ReadRegister(meterctl.Meter, "TOF offset3", Register.Genesisflow.ToFTempOffset3, out byte[] tofTempOffset3Bytes);
                            if (CheckAbort(success, meterctl))
                            {
                                return success;
                            }
                            if (tofTempOffset3Bytes != null)
                            {
                                int Offset3 = BitConverter.ToInt32(tofTempOffset3Bytes, 0);
                            }
                            // The watcher uses the configured lower and upper limits and
                            // deviation, in hand mode.
                            meterctl.SetWatcher((decimal)pp.Setting.LowerTempLimit, (decimal)pp.Setting.UpperTempLimit, (decimal)pp.Setting.TempDeviationLimit);
                            meterctl.StartTempWatch(MeterStateControl.TempMode.Hand);
                            return true;
                        }

                        // No records arrived in that second, so the meter fails.
                        pp.DebugMessage("Temperature check failed - No Records", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                        return false;

                    })));


                }

                // start it
                lstTempResultsCalib.ForEach(t => t.Start());


                // wait for all and only exit once all have completed
                while (!lstTempResultsCalib.All(t => t.IsCompleted))
                {
                    // Polls every 5 ms until every inner task is completed, faulted or not.
                    Thread.Sleep(5);
                }


                // The outer result is always true. A task that returned false or threw fails its
                // meter.
                for (int i = 0; i < lstTempResultsCalib.Count; i++)
                {
                    // Index i maps a task to its meter because both lists were built in the same
                    // order. IsFaulted is checked first so that Result is never read on a faulted
                    // task.
                    if (lstTempResultsCalib[i].IsFaulted || !lstTempResultsCalib[i].Result)
                        CheckAbort(false, MetersToProcess[i]);
                }
                return true;
            })));

            // A single unstarted outer task; the caller starts it.
            return lstTempResults;
        }

       
    }
}
