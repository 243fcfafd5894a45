/*
 * Builds one unstarted task per selected meter to finish a calibration run. Meters that passed get
 * their final sample rate and LED mode, a calibration store command and, if the register exists, a
 * delayed LED-off time. Meters already marked failed get a different sample rate and LED mode
 * instead. Every task then reads the calibration registers back into the meter's calibration
 * result, tidies the amplitude-test log texts and posts the result to the server under the meter's
 * PCB id. The outcome decides the failed flag, display state and return note, and the caller must
 * start and await the returned tasks.
 */
using Logic.ProductionToProductMapper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;
using System.Windows.Forms;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Newtonsoft.Json;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    /// <summary>
    /// Final step of the preadjustment sequence, relying on BaseProcess for the meter list,
    /// register helpers and abort checks.
    /// </summary>
    public class CompletionProcess : BaseProcess
    {
        public CompletionProcess(String processName, PreAdjustmentControl.StatusPanelItems panelState, String performMessage,
                  String failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {

        }

        /// <summary>
        /// Hands back the task list built against the process's current progress object without
        /// running anything itself.
        /// </summary>
        public override List<Task> StartWork() { return doWorkProcess(CurrentProcessProgress); }


        /// <summary>
        /// Marks the progress object busy and builds one Task&lt;bool&gt; per meter, each closing
        /// over its own meter control; every task result is true only if all writes, reads and the
        /// server post succeeded.
        /// </summary>
        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // Failed meters are kept on purpose so their results are still read, stored on the
            // server and reported, just through the failed branch below.
            var MeterStateCtlsToUse = MeterStateCtls.Where(e => e.IsEnabled || (e.Failed)).ToList();

            List<Task> listOfTask = new List<Task>();
            pp.IsBusy = true;

            // Watches are stopped for every selected meter up front, before any task exists, so
            // none keeps running while this step works.
            MeterStateCtlsToUse.ForEach(m => m.StopTempWatch()); // stop this process watch

            foreach (MeterStateControl meterctl in MeterStateCtlsToUse)
            {
                // Created with the Task constructor, so the task stays unstarted until the caller
                // starts it.
                listOfTask.Add(new Task<Boolean>(() =>
                {


                    bool ret = true;


                    pp.DebugMessage("Performing " + ProcessName + " procedure");

                    try
                    {
                        // The session is renewed before any register access, so each task begins
                        // with a fresh login.
                        meterctl.Meter.ReLogin(); // CC6 increase times for login - this function solve the problem

                        bool result = false;

                        // Only meters that have not failed get the full finishing writes; failed
                        // meters take the else branch with sample rate 2 and LED mode 0.
                        if (!meterctl.Failed)
                        {

                            // When CheckAbort returns true the task returns at once, which also
                            // skips the failed flag update, display state, return note and
                            // PushProgress at the end.
                            result = WriteRegisterSafe(meterctl.Meter, "Samplerate", Register.Genesisflow.SampleRate, 10, true);
                            if (CheckAbort(result, meterctl) == true) { return result; }
                            result = WriteRegisterSafe(meterctl.Meter, "LED mode", Register.Genesisflow.LedMode, (byte)6, true);
                            if (CheckAbort(result, meterctl) == true) { return result; }

                            result = WriteRegisterSafe(meterctl.Meter, "Store calibration", Register.Genesisflow.StoreCalibration, 1, false);
                            if (CheckAbort(result, meterctl) == true) { return result; }

                            pp.DebugMessage("Read out", meterctl.Slot, "CC");
                            // Blocks this task's thread for one second after the store command and
                            // before the next register access.
                            Thread.Sleep(1000);

                            try
                            {
                                // The delayed LED-off register is optional: it is written only
                                // when the meter's register map contains it, and any exception is
                                // only logged, so it can never fail the meter.
                                if (meterctl.Meter.GetRegistersDic().Any(a => a.Key.RegisterName == "GENESISFLOW_DelayedLedOff"))
                                {
                                    meterctl.Meter.WriteRegister<Int32>("GENESISFLOW_DelayedLedOff", 7200, true);
                                    meterctl.Meter.WriteLog("GENESISFLOW_DelayedLedOff to " + 7200 + "S");
                                }
                                else
                                {
                                    meterctl.Meter.WriteLog("GENESISFLOW_DelayedLedOff is not present");
                                }
                            }
                            catch (Exception ex)
                            {
                                meterctl.Meter.WriteLog("GENESISFLOW_DelayedLedOff got error " + ex.Message);
                            }
                        }
                        else
                        {

                            // in case of failed hit qsensor by LED
                            result = WriteRegisterSafe(meterctl.Meter, "Samplerate", Register.Genesisflow.SampleRate, 2, true);
                            if (CheckAbort(result, meterctl) == true) { return result; }
                            result = WriteRegisterSafe(meterctl.Meter, "LED mode", Register.Genesisflow.LedMode, (byte)0, true);
                            if (CheckAbort(result, meterctl) == true) { return result; }
                        }

                        // Each read's success is collected rather than checked at once, so all
                        // fifteen registers are read even if an earlier one fails, and each value
                        // is converted from whatever bytes the read returned.
                        List<bool> results = new List<bool>();

                        byte[] registerBytes;

                        results.Add(ReadRegisterRetry(meterctl.Meter, "MeterSize", Register.Genesisflow.MeterSize, out registerBytes));
                        meterctl.Meter.calibrationResult.MeterSize = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "CalFactor1", Register.Genesisflow.CalFactor1, out registerBytes));
                        meterctl.Meter.calibrationResult.CalFactor1 = RegisterConverter.ByteArrayToValue<UInt32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "CalFactor2", Register.Genesisflow.CalFactor2, out registerBytes));
                        meterctl.Meter.calibrationResult.CalFactor2 = RegisterConverter.ByteArrayToValue<UInt32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "CalFactor3", Register.Genesisflow.CalFactor3, out registerBytes));
                        meterctl.Meter.calibrationResult.CalFactor3 = RegisterConverter.ByteArrayToValue<UInt32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ZeroOffset1", Register.Genesisflow.ZeroOffset1, out registerBytes));
                        meterctl.Meter.calibrationResult.ZeroOffset1 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ZeroOffset2", Register.Genesisflow.ZeroOffset2, out registerBytes));
                        meterctl.Meter.calibrationResult.ZeroOffset2 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ZeroOffset3", Register.Genesisflow.ZeroOffset3, out registerBytes));
                        meterctl.Meter.calibrationResult.ZeroOffset3 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "FirstHitUpdatePeriod", Register.Genesisflow.FirstHitUpdatePeriod, out registerBytes));
                        meterctl.Meter.calibrationResult.FirstHitUpdatePeriod = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "FirstHitShift", Register.Genesisflow.FirstHitShift, out registerBytes));
                        meterctl.Meter.calibrationResult.FirstHitShift = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "FirstHitPercent1", Register.Genesisflow.FirstHitPercent1, out registerBytes));
                        meterctl.Meter.calibrationResult.FirstHitPercent1 = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "FirstHitPercent2", Register.Genesisflow.FirstHitPercent2, out registerBytes));
                        meterctl.Meter.calibrationResult.FirstHitPercent2 = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "FirstHitPercent3", Register.Genesisflow.FirstHitPercent3, out registerBytes));
                        meterctl.Meter.calibrationResult.FirstHitPercent3 = RegisterConverter.ByteArrayToValue<UInt16>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ToFTempOffset1", Register.Genesisflow.ToFTempOffset1, out registerBytes));
                        meterctl.Meter.calibrationResult.ToFTempOffset1 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ToFTempOffset2", Register.Genesisflow.ToFTempOffset2, out registerBytes));
                        meterctl.Meter.calibrationResult.ToFTempOffset2 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        results.Add(ReadRegisterRetry(meterctl.Meter, "ToFTempOffset3", Register.Genesisflow.ToFTempOffset3, out registerBytes));
                        meterctl.Meter.calibrationResult.ToFTempOffset3 = RegisterConverter.ByteArrayToValue<Int32>(registerBytes);

                        // A single failed read turns the whole step into a failure for this meter.
                        if (results.Any(a => a == false))
                        {
                            result = false;
                        }

                        if (CheckAbort(result, meterctl) == true) { return result; }

                        // Placeholders that the web request fills through ref parameters; they are
                        // only used in the log line when the post fails.
                        Exception exServer = new Exception();

                        Int32 statusCode = 0;

                        string meanValueText = "";

                        // Strips " at " and then any remaining "at ", and joins lines with ";", so
                        // "12.5 at 3V" and "13.1 at 4V" on two lines become "12.53V;13.14V".
                        if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 1", out meanValueText))
                        {
                            meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                            meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                            meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 1"] = meanValueText;
                        }

                        if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 2", out meanValueText))
                        {
                            meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                            meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                            meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 2"] = meanValueText;
                        }

                        // Same clean-up as paths 1 and 2, but only this path's text is also
                        // trimmed before being stored back.
                        if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 3", out meanValueText))
                        {
                            meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                            meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                            meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 3"] = meanValueText.Trim();
                        }

                        // The flag reflects the meter's failed state before this task's own
                        // outcome is applied below.
                        meterctl.Meter.calibrationResult.Succesfull = !meterctl.Failed;
                        meterctl.Meter.WriteLog(string.Format("store CalibrationResults on server Succesfull: {0} ", meterctl.Meter.calibrationResult.Succesfull));

                        // The post is awaited synchronously through the bool return; on failure
                        // its status code, exception and every log entry are written to the meter
                        // log and an exception is thrown so the catch below marks the task failed.
                        ret = LocalWebRequest.PostRequestAsync(Jaltelio.Common.CommonCore.Configuration.ServiceUrls.PostGenesisCalibrationResultUrl() + "?PcbId=" + meterctl.Meter.PcbId, ref statusCode, ref exServer, 8000, meterctl.Meter.calibrationResult);
                        if (!ret)
                        {
                            meterctl.Meter.WriteLog(string.Format("Could not store CalibrationResults on server CODE {0}EX:{1} ", statusCode, exServer));
                            foreach (KeyValuePair<string, string> entry in meterctl.Meter.calibrationResult.AdditionalLogInfos)
                            {
                                meterctl.Meter.WriteLog("AdditionalLogInfos " + entry.Key + " -> " + entry.Value + "  ");
                            }
                            throw new Exception("Could not store CalibrationResults on server");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from login, writes, reads or the post lands here and turns
                        // the task result into false.
                        ret = false;
                        pp.DebugMessage("Error on " + ProcessName + " procedure");
                        pp.DebugMessage(ex.Message ?? "");
                    }

                    // A failed task fails the meter; a meter that failed earlier stays failed.
                    meterctl.Failed |= !ret;
                    // Display handling depends on the mode: in automatic mode only failures set
                    // the EEPROM_ERROR display, while in manual mode only successes set OK.
                    if (!ret)
                    {
                        if (pp.IsAutomaticMode)
                        {
                            meterctl.Meter.SetProcessState(Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts.DisplayCodes.EEPROM_ERROR);
                        }

                        pp.DebugMessage(ProcessName + " procedure failed", meterctl.Slot, PcbID: meterctl.Meter.PcbId);
                        // A failed meter also gets a localized return note built from the
                        // setting's culture.
                        pp.GenerateReturnNote(PreAdjustmentControl.PredefinedMessages.CompletionFailed(pp.Setting.Culture), meterctl);
                    }
                    else
                    {
                        pp.DebugMessage(ProcessName + " procedure successful", slot: meterctl.Slot, PcbID: meterctl.Meter.PcbId);
                        if (!pp.IsAutomaticMode)
                        {
                            meterctl.Meter.SetProcessState(Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts.DisplayCodes.OK);
                        }
                    }

                    // Progress is pushed for both outcomes, tagged with this assembly's version.
                    meterctl.Meter.PushProgress("CordonelPreadjustmentUi", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                    // The same bool that set the failed flag becomes the task's result.
                    return ret;
                }));
            }

            // The caller receives one task per meter in the filtered order, none of them started.
            return listOfTask;

        }
    }
}
