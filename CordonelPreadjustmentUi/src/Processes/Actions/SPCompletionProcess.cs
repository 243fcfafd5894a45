/*
 * Builds one cold Task<bool> per enabled meter control and hands the list back unstarted, so the
 * caller decides when and how they run. Inside each task, three register writes, fifteen register
 * reads and an upload run in sequence, and CheckAbort can end the task early after each phase. Any
 * exception, including the one raised for a failed upload, lands in a single catch that turns the
 * outcome into a failure with a return note. The tasks share only the ProcessProgress object, each
 * otherwise touching just its own meter control and meter.
 */
using CordonelPreadjustmentUi.Processes.Itinerary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using System.Reflection;
using Jaltelio.Common.Logic.SoftwareAccessHelper;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    /// <summary>
    /// For each enabled meter, this step sets the sample rate and LED mode and stores the
    /// calibration. It then reads the calibration back into calibrationResult, tidies the
    /// amplitude-test log texts and uploads the result.
    /// </summary>
    public class SPCompletionProcess : BaseProcess
    {
        #region Public methods and operators

        public SPCompletionProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS) : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            // Progress reporting for every task goes through the CurrentProcessProgress instance
            // captured at this call.
            return doWorkProcess(CurrentProcessProgress);
        }

        #endregion

        #region Methods

        private List<Task> doWorkProcess(CordonelPreadjustmentUi.Processes.Itinerary.ProcessProgress pp)
        {
            // Disabled controls get no task at all, so the returned list can be empty and the
            // caller then has nothing to await.
            var meterList = MeterStateCtls.Where(e => e.IsEnabled).ToList();
            var tasks = new List<Task>();

            foreach (var meterctl in meterList)
            {
                // new Task<bool> creates the task without starting it; nothing below runs until
                // the caller starts each task.
                tasks.Add(new Task<bool>(() =>
                    {
                        var result = true;
                        // This opening message is logged without a slot, unlike the per-meter
                        // messages further down.
                        pp.DebugMessage($"Performing {ProcessName} procedure", null, "APP");
                        try
                        {
                            // Each write is checked before the next one is sent, so a failed
                            // sample-rate write means LED mode and store-calibration are never
                            // written.
                            bool wr_ok = WriteRegisterSafe(meterctl.Meter, "Samplerate", Register.Genesisflow.SampleRate, 10);
                            // Returning here, and at the other CheckAbort exits, leaves the task
                            // before the code that sets meterctl.Failed and calls PushProgress.
                            if (CheckAbort(wr_ok, meterctl))
                                return wr_ok;

                            wr_ok = WriteRegisterSafe(meterctl.Meter, "LED mode", Register.Genesisflow.LedMode, (byte)6);
                            if (CheckAbort(wr_ok, meterctl))
                                return wr_ok;
                            // The extra false argument is passed only for the store-calibration
                            // write.
                            wr_ok = WriteRegisterSafe(meterctl.Meter, "Store calibration", Register.Genesisflow.StoreCalibration, 0x01, false);
                            if (CheckAbort(wr_ok, meterctl))
                                return wr_ok;
                            pp.DebugMessage($"Read out", meterctl.Slot, "CC");



                            // One buffer is reused as the out target for every read, and each
                            // value is converted right after its read, whether that read succeeded
                            // or not.
                            byte[] registerBytes;
                            // Collecting the read outcomes in a list defers the pass/fail decision
                            // until all reads have been attempted.
                            var readResults = new List<bool>();
                            readResults.Add(ReadRegister(meterctl.Meter, "MeterSize", Register.Genesisflow.MeterSize, out registerBytes));
                            // The generic type argument sets how each register's bytes are
                            // interpreted: ushort for size, first-hit period, shift and percents,
                            // uint for the cal factors, and int for zero and ToF temperature
                            // offsets.
                            meterctl.Meter.calibrationResult.MeterSize = RegisterConverter.ByteArrayToValue<ushort>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "CalFactor1", Register.Genesisflow.CalFactor1, out registerBytes));
                            meterctl.Meter.calibrationResult.CalFactor1 = RegisterConverter.ByteArrayToValue<uint>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "CalFactor2", Register.Genesisflow.CalFactor2, out registerBytes));
                            meterctl.Meter.calibrationResult.CalFactor2 = RegisterConverter.ByteArrayToValue<uint>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "CalFactor3", Register.Genesisflow.CalFactor3, out registerBytes));
                            meterctl.Meter.calibrationResult.CalFactor3 = RegisterConverter.ByteArrayToValue<uint>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset1", Register.Genesisflow.ZeroOffset1, out registerBytes));
                            meterctl.Meter.calibrationResult.ZeroOffset1 = RegisterConverter.ByteArrayToValue<int>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset2", Register.Genesisflow.ZeroOffset2, out registerBytes));
                            meterctl.Meter.calibrationResult.ZeroOffset2 = RegisterConverter.ByteArrayToValue<int>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset3", Register.Genesisflow.ZeroOffset3, out registerBytes));
                            meterctl.Meter.calibrationResult.ZeroOffset3 = RegisterConverter.ByteArrayToValue<int>(registerBytes);

                            readResults.Add(ReadRegister(meterctl.Meter, "FirstHitUpdatePeriod", Register.Genesisflow.FirstHitUpdatePeriod, out registerBytes));
                            meterctl.Meter.calibrationResult.FirstHitUpdatePeriod  =  RegisterConverter.ByteArrayToValue<ushort>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "FirstHitShift", Register.Genesisflow.FirstHitShift, out registerBytes));
                            meterctl.Meter.calibrationResult.FirstHitShift = RegisterConverter.ByteArrayToValue<ushort>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent1", Register.Genesisflow.FirstHitPercent1, out registerBytes));
                            meterctl.Meter.calibrationResult.FirstHitPercent1 = RegisterConverter.ByteArrayToValue<ushort>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent2", Register.Genesisflow.FirstHitPercent2, out registerBytes));
                            meterctl.Meter.calibrationResult.FirstHitPercent2 = RegisterConverter.ByteArrayToValue<ushort>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent3", Register.Genesisflow.FirstHitPercent3, out registerBytes));
                            meterctl.Meter.calibrationResult.FirstHitPercent3 = RegisterConverter.ByteArrayToValue<ushort>(registerBytes);

                            readResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset1", Register.Genesisflow.ToFTempOffset1, out registerBytes));
                            meterctl.Meter.calibrationResult.ToFTempOffset1 = RegisterConverter.ByteArrayToValue<int>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset2", Register.Genesisflow.ToFTempOffset2, out registerBytes));
                            meterctl.Meter.calibrationResult.ToFTempOffset2 = RegisterConverter.ByteArrayToValue<int>(registerBytes);
                            readResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset3", Register.Genesisflow.ToFTempOffset3, out registerBytes));
                            meterctl.Meter.calibrationResult.ToFTempOffset3 = RegisterConverter.ByteArrayToValue<int>(registerBytes);

                            // All fifteen reads are attempted before any result is checked, so
                            // one failed read does not stop the rest. If none failed, wr_ok keeps
                            // the true from the store step.
                            if (readResults.Any(a => !a))
                            {
                                wr_ok = false;
                            }
                            // Reaching this CheckAbort with a false value means at least one of
                            // the fifteen reads reported failure.
                            if (CheckAbort(wr_ok, meterctl))
                                return wr_ok;

                            // code and uploadException are passed by ref, which requires them to be assigned
                            // first. The request fills them in when it fails.
                            var uploadException = new Exception();
                            // These values are only meaningful in the log line written when the
                            // upload fails.
                            int code = 0;
                            // TryGetValue overwrites this string on each lookup, so each block
                            // below starts from the stored dictionary value and not from the
                            // previous block's result.
                            var meanValueText = "";

                            if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 1", out meanValueText))
                            {
                                // " at " is removed first, then any remaining "at ", so "5 at 10"
                                // becomes "510".
                                meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                                // Every platform newline becomes ";", so a two-line text "A"
                                // newline "B" is stored as the single line "A;B".
                                meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                                // Writing back under the same key replaces the original text that
                                // will be uploaded.
                                meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 1"] = meanValueText;
                            }
                            if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 2", out meanValueText))
                            {
                                meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                                meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                                meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 2"] = meanValueText;
                            }
                            if (meterctl.Meter.calibrationResult.AdditionalLogInfos.TryGetValue("Amp. Test Mean value PATH 3", out meanValueText))
                            {
                                meanValueText = meanValueText.Replace(" at ", "").Replace("at ", "");
                                meanValueText = meanValueText.Replace(Environment.NewLine, ";");
                                // Only the PATH 3 value is trimmed before it is stored back.
                                meterctl.Meter.calibrationResult.AdditionalLogInfos["Amp. Test Mean value PATH 3"] = meanValueText.Trim();
                            }

                            // The meter's PcbId is appended as a query parameter, and the whole
                            // calibrationResult, with the rewritten log infos, is sent as the
                            // request body.
                            bool uploaded = Jaltelio.Common.Logic.SoftwareAccessHelper.LocalWebRequest.PostRequestAsync(Jaltelio.Common.CommonCore.Configuration.ServiceUrls.PostGenesisCalibrationResultUrl() + $"?PcbId={meterctl.Meter.PcbId}",
                                ref code, ref uploadException, 8000, meterctl.Meter.calibrationResult, null);

                            // A false result is turned into an exception below so that upload
                            // failure takes the same catch path as any other error.
                            if (!uploaded)
                            {
                                meterctl.Meter.WriteLog($"Could not store CalibrationResults on server CODE {code}EX:{uploadException} ");
                                // Dumping every log-info entry to the meter log keeps the unsent
                                // values available after the failed upload.
                                foreach (var kvp in meterctl.Meter.calibrationResult.AdditionalLogInfos)
                                {
                                    meterctl.Meter.WriteLog("AdditionalLogInfos " + kvp.Key + " -> " + kvp.Value + "  ");
                                }
                                // This exception is caught a few lines below, so the task never
                                // ends faulted because of it.
                                throw new Exception("Could not store CalibrationResults on server");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from writes, reads, conversions, text edits or the upload
                            // all end here, and the task still returns normally with false.
                            result = false;
                            pp.DebugMessage($"Error on {ProcessName} procedure", null, "APP");
                            // The ?? keeps a non-null string going into DebugMessage.
                            pp.DebugMessage(ex.Message ?? "");
                        }

                        // Reached by the success path and by every caught exception, but not by
                        // the early CheckAbort returns.
                        meterctl.Failed = !result;

                        if (!result)
                        {
                            // The meter's process state is changed on failure only when the run is
                            // in automatic mode.
                            if (pp.IsAutomaticMode)
                            {
                                meterctl.Meter.SetProcessState(DisplayCodes.RotateMagnetConnected);
                            }
                            pp.DebugMessage($"{ProcessName} procedure failed", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                            // The return-note text is taken from the predefined messages for the
                            // culture in pp.Setting.
                            pp.GenerateReturnNote(PreAdjustmentControl.PredefinedMessages.CompletionFailed(pp.Setting.Culture), meterctl);
                        }
                        else
                        {
                            // The success message carries the slot and PcbId, matching the failure
                            // message above.
                            pp.DebugMessage($"{ProcessName} procedure successful", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                        }

                        // Progress is pushed with the executing assembly's version whether the
                        // task succeeded or failed after the catch.
                        meterctl.Meter.PushProgress(nameof (CordonelPreadjustmentUi), Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        return result;
                    }
                ));
            }
            // Task order follows the order of the enabled controls in MeterStateCtls.
            return tasks;
        }

        #endregion
    }
}
