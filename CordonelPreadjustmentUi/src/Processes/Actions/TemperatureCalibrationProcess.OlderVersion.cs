/*
 * Sets a reference temperature on each enabled meter and has each meter calibrate against it, then
 * checks that the meter's own reading agrees. StartWork blocks for a settling countdown and then
 * takes the reference from enabled probes, a bench value or manual entry. It returns a single
 * unstarted task. That task waits for the operator's temperature selection, freezes all
 * temperature inputs and runs one parallel task per meter. Each per-meter task writes the scaled
 * temperature, runs activity checks, compares the averaged meter temperature with the reference
 * and reads back the time-of-flight offsets. Once a meter passes, a temperature watcher is started
 * on it.
 */
using CordonelPreadjustmentUi.Processes.Itinerary;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdfSharp.Pdf.IO;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Metrology.Measurements;
using Newtonsoft.Json;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class TemperatureCalibrationProcess : BaseProcess
    {
        public TemperatureCalibrationProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState,
            string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
            
        }

        public override List<Task> StartWork()
        {
            return doWorkProcess(this.CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // wait for settling of the testbench temperatur, all temps are taken and averaged

            for (int i = pp.Setting.OffsetTestSettlingTime; i >= 0; i--)
            {
                pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(pp.Setting.Culture) + i.ToString(pp.Setting.Culture);
                System.Threading.Thread.Sleep(1000);
            }

            var MetersToProcess = MeterStateCtls.Where(e => e.IsEnabled).ToList();

            List<Task> returnTasks = new List<Task>();

            //Temp calibration
            pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilTemperatureAcquisitionFinished(pp.Setting.Culture);


            // Averages the enabled probes when temperature is not manual or when at least one
            // probe is enabled. With no probe enabled, every enabled control is marked failed
            // and no task is returned, as there is nothing to average.
            if (!pp.Setting.TempMan || TempMeterStateCtls.Any(a => a.IsEnabled))
            {
                decimal average = 0.0M;
                var tempmeters = TempMeterStateCtls.Where(a => a.IsEnabled).ToList();
                if (tempmeters.Count == 0) { CheckAbort(false); return returnTasks; }
                foreach (var itm in tempmeters)
                {
                    average += itm.GetTemperature();
                }

                // Plain arithmetic mean of the enabled probes; for example, probes at 24.0 and
                // 26.0 give 25.0.
                average = average / tempmeters.Count;

                foreach (var itm in MetersToProcess)
                {
                    // Every enabled meter gets the same averaged value as its reference.
                    itm.SetTemperature(average, true);
                }
            }
            else
            {
                // Manual mode with no enabled probe: meters and probes are seeded with 25 until
                // the operator enters real values.
                foreach (var itm in MetersToProcess)
                {
                    itm.SetTemperature(25, true);
                }

                pp.RequestTemperatur();
                foreach (var itm in TempMeterStateCtls)
                {
                    itm.SetTemperature(25, true);
                    // Each edit to any probe recomputes the mean over all probe controls, enabled
                    // or not, and pushes it to every enabled meter. Because the list contains at
                    // least the probe that raised the event, the divisor is never zero.
                    itm.OnTempretureChangedHandler += (sender, d) =>
                    {
                        decimal average = 0.0M;

                        foreach (var itm1 in TempMeterStateCtls)
                        {                            
                            average += itm1.GetTemperature();
                        }

                        average = average / TempMeterStateCtls.Count;

                        foreach (var itm2 in MetersToProcess)
                        {
                            itm2.SetTemperature(average, true);
                        }
                    };
                }
            }
            
            pp.DebugMessage("Performing " + this.ProcessName + " procedure");

            // The returned work runs inside this delegate, so none of the register traffic happens
            // until the caller starts the task.
            var performer = new Func<bool>(() =>
            {
                pp.RequestTempretureSelection();

                // Polls every 100 ms with no timeout, so the task stays busy until the operator
                // confirms a temperature selection.
                while(pp.TempretureSelected == false)
                {
                    System.Threading.Thread.Sleep(100);
                }

                // In non-manual mode, a temperature pushed by the test bench overrides the probe
                // average computed earlier.
                if (!pp.Setting.TempMan && pp.PushedTestBenchTemp.HasValue)
                {
                    foreach (var itm in MetersToProcess)
                    {
                        itm.SetTemperature(Convert.ToDecimal(pp.PushedTestBenchTemp.Value), true);
                    }
                }

                var testList = new List<Task<bool>>();



                // Inputs are locked before the per-meter tasks read their reference, so an edit
                // can't change a meter's value mid-calibration.
                foreach (var itm in MetersToProcess)
                {
                    itm.DisableTemperatureinput(true);
                }
                foreach (var itm in TempMeterStateCtls)
                {
                    itm.DisableTemperatureinput(true);
                }

                

                foreach (var putTempIntoMeter in MetersToProcess)
                {
                    testList.Add(new Task<bool>(() =>
                    {
                        decimal tempValue = putTempIntoMeter.GetTemperature();
                        // The register takes the temperature scaled by 4096, with the fraction cut
                        // off: 23.4567 gives 96078.6432, which is written as 96078. A negative
                        // temperature makes the decimal-to-UInt32 cast throw OverflowException,
                        // which faults that meter's task.
                        UInt32 tempComputedValue = (UInt32)(tempValue * 4096);
                      

                        bool writeResult = false;

                        // Update temperature
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                        writeResult = WriteRegisterSafe<UInt32>(putTempIntoMeter.Meter, "Temperature calibration", Register.Genesisflow.ToFTempCalibrate, tempComputedValue, false);

                        if (CheckAbort(writeResult, putTempIntoMeter)) return writeResult;

                        putTempIntoMeter.Meter.calibrationResult.AddAditonlaLog("Temperature calibration Register", tempComputedValue.ToString());
                        putTempIntoMeter.Meter.calibrationResult.AddAditonlaLog("Temperature calibration Origin", tempValue.ToString());

                        // Resets the time-of-flight history and the record buffer, so the activity
                        // checks and the temperature average below only see data produced after
                        // the calibration write.
                        putTempIntoMeter.Meter.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());
                        putTempIntoMeter.Meter.CurrentRecords.Clear();                        
                        putTempIntoMeter.Meter.logAmpTest = true;
                            

                        // Ten activity checks are made about one second apart, with the iteration
                        // index passed through; the first failure logs and ends this meter's task.
                        for (int i = 0; i < 10; i++)
                        {
                            writeResult = ActivityCheck(pp, putTempIntoMeter.Meter.listOfTotalTimeOfFlightSPerPath, i);

                            if (CheckAbort(writeResult, putTempIntoMeter)) { pp.DebugMessage("Activity check failed", putTempIntoMeter.Meter.Slot, "DC", putTempIntoMeter.Meter.PcbId); return writeResult; }

                            pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitSeconds(i, pp.Setting.Culture) ?? "";
                            System.Threading.Thread.Sleep(1000);
                        }

                        // Records are cleared again and collected for one second, so the average
                        // uses only the readings taken after the activity checks.
                        putTempIntoMeter.Meter.CurrentRecords.Clear();
                        putTempIntoMeter.Meter.logAmpTest = true;
                        System.Threading.Thread.Sleep(1000);

                        var records = putTempIntoMeter.Meter.CurrentRecords.ToList();


                        // Check average temperature
                        if (records.Any())
                        {
                            decimal avgTempeature = (decimal)records.Average(a => a.TemperatureDegC);

                            StringBuilder tempLogBuilder = new StringBuilder();
                            tempLogBuilder.AppendLine($"Ref. temp = {Math.Round(tempValue, 2).ToString("00.00", pp.Setting.Culture)}°C vs. Meter temp = {avgTempeature}°C   at {putTempIntoMeter.Meter.Slot}");

                            // Fails when the reference and the meter's average differ by more than
                            // TempDeviationLimit; for example, a reference of 25.00, a meter at
                            // 25.60 and a limit of 0.5 give 0.60 > 0.5, so it fails.
                            if (Math.Abs(tempValue - avgTempeature) > (decimal)pp.Setting.TempDeviationLimit)
                            {
                                pp.DebugMessage("Temperature check failed", putTempIntoMeter.Meter.Slot, "APP", putTempIntoMeter.Meter.PcbId);
                                writeResult = false;
                            }

                            if (CheckAbort(writeResult, putTempIntoMeter)) return writeResult;

                            pp.DebugMessage("Temperature check OK", putTempIntoMeter.Meter.Slot, "APP", putTempIntoMeter.Meter.PcbId);

                            // Offsets are read only for configured paths: with NumberOfPaths = 2,
                            // offsets 1 and 2 are read and offset 3 is skipped. Any read failure
                            // goes through CheckAbort.
                            if (pp.Setting.NumberOfPaths > 0)
                            {
                                byte[] path1;
                                writeResult = ReadRegister(putTempIntoMeter.Meter, "TOF offset1", Register.Genesisflow.ToFTempOffset1, out path1);
                                if (CheckAbort(writeResult, putTempIntoMeter)) return writeResult;
                                if (path1 != null)
                                {
                                    int val = BitConverter.ToInt32(path1, 0);
                                }
                            }

                            if (pp.Setting.NumberOfPaths > 1)
                            {
                                byte[] path2;
                                writeResult = ReadRegister(putTempIntoMeter.Meter, "TOF offset2", Register.Genesisflow.ToFTempOffset2, out path2);
                                if (CheckAbort(writeResult, putTempIntoMeter)) return writeResult;
                                if (path2 != null)
                                {
                                    int val = BitConverter.ToInt32(path2, 0);
                                }
                            }

                            if (pp.Setting.NumberOfPaths > 2)
                            {
                                byte[] path3;
                                writeResult = ReadRegister(putTempIntoMeter.Meter, "TOF offset3", Register.Genesisflow.ToFTempOffset3, out path3);
                                if (CheckAbort(writeResult, putTempIntoMeter)) return writeResult;
                                if (path3 != null)
                                {
                                    int val = BitConverter.ToInt32(path3, 0);
                                }
                            }
                           
                            // After a pass, the meter is armed with the configured lower and upper
                            // limits and the deviation limit, and temperature watching starts in
                            // Hand mode.
                            putTempIntoMeter.SetWatcher((decimal)pp.Setting.LowerTempLimit, (decimal)pp.Setting.UpperTempLimit, (decimal)pp.Setting.TempDeviationLimit);
                            putTempIntoMeter.StartTempWatch(MeterStateControl.TempMode.Hand);

                            
                            return true;
                        }
                        else
                        {
                            // An empty record snapshot fails the meter without calling CheckAbort.
                            pp.DebugMessage("Temperature check failed - No Records", putTempIntoMeter.Meter.Slot, "APP", putTempIntoMeter.Meter.PcbId);
                            return false;
                        }

                    }));

                }

                // The per-meter tasks are created cold and started together here, so all meters
                // calibrate in parallel.
                testList.ForEach(t => t.Start());

                // Polls every 5 ms; faulted tasks count as completed, so an exception in one
                // meter's task doesn't stall this loop.
                while (!testList.All(t => t.IsCompleted))
                {
                    Thread.Sleep(5);
                }

                var retval = true;
                return retval;

            });

            // One task covers all meters, so the caller sees a single entry in the returned list.
            returnTasks.Add(new Task<bool>(performer));

            return returnTasks;
        }
    }
}
