/*
 * Returns unstarted preparation tasks. Each enabled temperature meter control gets one that only
 * starts data recording. Each enabled meter control gets one that sets its Id, starts recording
 * and writes a chain of registers: per-path calibration factors, optional per-path zero-flow
 * offsets, sample rate, meter size, LED mode and the trigger flag. It then fetches size-specific
 * register values from a web service and writes each of them. Whenever CheckAbort returns true
 * after a write, the task returns that write's result at once.
 */
using CordonelPre_adjustment;
using CordonelPreadjustmentUi.Helper;
using CordonelPreadjustmentUi.Helper.Extensions;
using CordonelPreadjustmentUi.Processes.Foundation;
using Logic.ProductionToProductMapper.Cordonel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using CordonelPreadjustmentUi.Processes.Itinerary;
using CordonelPreadjustmentUi.Parameters;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.CommonCore.Configuration;
using Newtonsoft.Json;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class PreparationProcess : BaseProcess
    {
        public PreparationProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage,
                                int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            var activeCtls = MeterStateCtls.Where(e => e.IsEnabled == true).ToList();
            List<Task> listOfSettingTask = new List<Task>();

            foreach (var meterCtl in TempMeterStateCtls.Where(e => e.IsEnabled == true))
            {
                listOfSettingTask.Add(new Task<bool>(() =>
                    {
                        // Temperature controls get no register writes here, only the start of
                        // recording.
                        meterCtl.Meter.StartRecordData(0);
                        return true;
                    }));
            }

            foreach (var meterctl in activeCtls)
            {
                listOfSettingTask.Add(new Task<bool>(() =>
                {
                    // Id falls back to Unknown when the meter reports no PcbId; otherwise it is
                    // the PcbId with a Pcb: prefix.
                    meterctl.Id = string.IsNullOrEmpty(meterctl.Meter.PcbId) ? "Unknown" : "Pcb:" + meterctl.Meter.PcbId;
                    meterctl.Meter.StartRecordData(0);
                  
                    bool res = false;


                    // Only existing paths are written. A path count of 2 writes factors 1 and 2
                    // and skips 3, a count of 0 writes none, and counts above 3 still write only
                    // three.
                    if (pp.Setting.NumberOfPaths > 0)
                    {

                        res = WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor1", Register.Genesisflow.CalFactor1, pp.Setting.CalFactor1);
                        if (CheckAbort(res, meterctl)) return res;
                    }
                    if (pp.Setting.NumberOfPaths > 1)
                    {

                        res = WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor2",
                                    Register.Genesisflow.CalFactor2, pp.Setting.CalFactor2);
                        if (CheckAbort(res, meterctl)) return res;
                    }
                    if (pp.Setting.NumberOfPaths > 2)
                    {

                        res = WriteRegisterSafe<int>(meterctl.Meter, "Calibration factor3",
                                    Register.Genesisflow.CalFactor3, pp.Setting.CalFactor3);
                        if (CheckAbort(res, meterctl)) return res;
                    }

                    // Offsets follow the same path-count rule and are written only when the offset
                    // test is enabled.
                    if (pp.Setting.doOffsetTest)
                    {
                        if (pp.Setting.NumberOfPaths > 0)
                        {

                            res = WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset1", Register.Genesisflow.ZeroOffset1, pp.Setting.ZeroOffset1);
                            if (CheckAbort(res, meterctl)) return res;
                        }
                        if (pp.Setting.NumberOfPaths > 1)
                        {

                            res = WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset2",
                                        Register.Genesisflow.ZeroOffset2, pp.Setting.ZeroOffset2);
                            if (CheckAbort(res, meterctl)) return res;
                        }
                        if (pp.Setting.NumberOfPaths > 2)
                        {

                            res = WriteRegisterSafe<int>(meterctl.Meter, "Zeroflow offset3",
                                        Register.Genesisflow.ZeroOffset3, pp.Setting.ZeroOffset3);
                            if (CheckAbort(res, meterctl)) return res;
                        }
                    }

                    // Both values go into the calibration log before the sample-rate write, so
                    // they are logged even if that write is rejected.
                    meterctl.Meter.calibrationResult.AddAditonlaLog("OffsetTestNumberOfLines", (pp.Setting.OffsetTestNumberOfLines.ToString()));
                    meterctl.Meter.calibrationResult.AddAditonlaLog("Samplerate", pp.Setting.Samplerate.ToString());
                    res = WriteRegisterSafe<int>(meterctl.Meter, "Samplerate", Register.Genesisflow.SampleRate, pp.Setting.Samplerate);
                    if (CheckAbort(res, meterctl)) return res;
                    // The meter size and LED mode enums reach their registers as numeric values
                    // via GetHashCode.
                    res = WriteRegisterSafe<int>(meterctl.Meter, "Metersize", Register.Genesisflow.MeterSize, pp.Setting.MeterSize.GetHashCode());
                    if (CheckAbort(res, meterctl)) return res;
                    res = WriteRegisterSafe<int>(meterctl.Meter, "LED mode", Register.Genesisflow.LedMode, pp.Setting.LedMode.GetHashCode());
                    if (CheckAbort(res, meterctl)) return res;

                    // TriggerActive
                    res = WriteRegisterSafe<int>(meterctl.Meter, "TriggerActive", Register.Genesisflow.TriggerActive, 1, checksum: false);
                    if (CheckAbort(res, meterctl)) return res;

                    if (CheckAbort(res, meterctl)) return res;

                    // The service is queried with the numeric meter size. Its JSON reply is read
                    // as a map from register name to unsigned 32-bit value.
                    var getmsgbuffer = SoftwareAccessHelper.LocalWebRequest.GetRequest(String.Format("{0}GetMetersizeProgrammingData?MeterSize={1}",
                        ServiceUrls.GenesisFinalCheckServiceUrl(), pp.Setting.MeterSize.GetHashCode()));

                    var flowtypes = JsonConvert.DeserializeObject<Dictionary<string, UInt32>>(getmsgbuffer);

                    // Entries are written in the dictionary's enumeration order through the
                    // meter's own name-keyed WriteRegisterSafe, not the process-level helper used
                    // above.
                    foreach (KeyValuePair<string, UInt32> kd in flowtypes)
                    {
                        res = meterctl.Meter.WriteRegisterSafe<UInt32>(kd.Key, kd.Value);
                        if (CheckAbort(res, meterctl)) return res;
                    }
                    // With no aborted write, the result is that of the last write: the final
                    // service register, or the trigger write when the service returns an empty
                    // map.
                    return res;
                }));
            }
            return listOfSettingTask;
        }

        private static byte[] ReverseBytes(byte[] bytes)
        {
            return bytes.Reverse().ToArray();
        }
    }
}
