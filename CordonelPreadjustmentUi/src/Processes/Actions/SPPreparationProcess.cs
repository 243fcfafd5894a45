/*
 * Prepares meters before measurement by building tasks that are not started here. For each enabled
 * temp meter there is one task that only starts data recording. For each enabled meter there is
 * one task that starts recording and then writes a fixed sequence of configuration registers. Each
 * write's result goes to CheckAbort, and a true answer ends that meter's task with that result.
 * The sequence ends with register values fetched from a web service for the configured meter size,
 * written one by one.
 */
using CordonelPreadjustmentUi.Processes.Itinerary;
using Logic.ProductionToProductMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class SPPreparationProcess : BaseProcess
    {
        public SPPreparationProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }
        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }


        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            var MetersToProcess = this.MeterStateCtls.Where(e => e.IsEnabled).ToList();
            var TempMetersToProcess = this.TempMeterStateCtls.Where(e => e.IsEnabled).ToList();
            List<Task> taskList = new List<Task>();
            // Temp-meter tasks come first in the returned list, followed by one task per meter.
            foreach (var item in TempMetersToProcess)
            {
                taskList.Add(new Task<bool>(() =>
                {
                    item.Meter.StartRecordData(0);

                    return true;
                }));
            }
            foreach (var meterctl in MetersToProcess)
            {
                taskList.Add(new Task<bool>(() =>
                {
                    // A null or empty PcbId gives the Id "Unknown"; otherwise the Id is "Pcb:"
                    // followed by the PcbId.
                    meterctl.Id =  string.IsNullOrEmpty(meterctl.Meter.PcbId) ? "Unknown" : "Pcb:" + meterctl.Meter.PcbId;
                    meterctl.Meter.StartRecordData(0);
                    bool success = false;
                    // Calibration factors are written cumulatively by path count: two paths write
                    // factors 1 and 2, and three paths write all three. With zero paths none are
                    // written, and success stays false until the sample-rate write replaces it.
                    if (pp.Setting.NumberOfPaths > 0)
                    {
                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor1", Register.Genesisflow.CalFactor1, pp.Setting.CalFactor1, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }
                    if (pp.Setting.NumberOfPaths > 1)
                    {
                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor2", Register.Genesisflow.CalFactor2, pp.Setting.CalFactor2, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }
                    if (pp.Setting.NumberOfPaths > 2)
                    {
                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor3", Register.Genesisflow.CalFactor3, pp.Setting.CalFactor3, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }

                    // When the offset test is enabled, all three zero-offset registers are written
                    // with the configured values, whatever the path count.
                    if (pp.Setting.doOffsetTest)
                    {
                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset1", Register.Genesisflow.ZeroOffset1, pp.Setting.ZeroOffset1, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }

                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset2", Register.Genesisflow.ZeroOffset2, pp.Setting.ZeroOffset2, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }

                        success = this.WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset3", Register.Genesisflow.ZeroOffset3, pp.Setting.ZeroOffset3, true);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }

                    // The line target and sample rate are logged into the calibration result
                    // before the sample rate is written, so they are recorded even if the write
                    // fails.
                    meterctl.Meter.calibrationResult.AddAdditionalLog("OffsetTestNumberOfLines", pp.Setting.OffsetTestNumberOfLines.ToString());

                    meterctl.Meter.calibrationResult.AddAdditionalLog("Samplerate", pp.Setting.Samplerate.ToString());

                    success = this.WriteRegisterSafe<int>(meterctl.Meter, $"Samplerate", Register.Genesisflow.SampleRate, pp.Setting.Samplerate, true);
                    if (CheckAbort(success, meterctl))
                    {
                        return success;
                    }

                    if (pp.Setting.Production)
                    {
                        // MeterSize.GetHashCode() is the value written here, and the same value is
                        // sent as MeterSize in the service query below.
                        success = this.WriteRegisterSafe<int>(meterctl.Meter, $"Metersize", Register.Genesisflow.MeterSize, pp.Setting.MeterSize.GetHashCode(), false);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }
                    else
                    {
                        // Outside production the write result is discarded, so CheckAbort sees the
                        // sample-rate write's result and a failed meter-size write does not stop
                        // the task.
                        this.WriteRegisterSafe<int>(meterctl.Meter, $"Metersize", Register.Genesisflow.MeterSize, pp.Setting.MeterSize.GetHashCode(), false);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }

                    }

                    // The LED mode is written the same way as the meter size, as
                    // LedMode.GetHashCode().
                    success = this.WriteRegisterSafe<int>(meterctl.Meter, $"LED mode", Register.Genesisflow.LedMode, pp.Setting.LedMode.GetHashCode(), true);
                    if (CheckAbort(success, meterctl))
                    {
                        return success;
                    }

                    success = this.WriteRegisterSafe<int>(meterctl.Meter, $"TriggerActive", Register.Genesisflow.TriggerActive, 1, false);
                    if (CheckAbort(success, meterctl))
                    {
                        return success;
                    }
                    if (CheckAbort(success, meterctl))
                    {
                        return success;
                    }

                    // The service response is parsed as a JSON object that maps register names to
                    // unsigned values.
                    var programmingDataJson = LocalWebRequest.GetRequest($"{ServiceUrls.GenesisFinalCheckServiceUrl()}GetMetersizeProgrammingData?MeterSize={pp.Setting.MeterSize.GetHashCode()}", 2000, null, false);
                    var programmingData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, uint>>(programmingDataJson);
                    // Each entry is written with WriteRegisterUnsafe instead of the
                    // WriteRegisterSafe helper used above. Writing stops at the first result for
                    // which CheckAbort returns true. An empty object leaves success as the trigger
                    // write's result.
                    foreach (var registerValue in programmingData)
                    {
                        success = meterctl.Meter.WriteRegisterUnsafe<uint>(registerValue.Key, registerValue.Value);
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                    }


                    return success;
                }));
            }
            return taskList;
        }
        /// <summary>
        /// Returns the bytes in reverse order as a new array, leaving bytes unchanged.
        /// </summary>
        private static byte[] ReverseBytes(byte[] bytes)
        {
            return bytes.Reverse().ToArray();
        }
    }
}
