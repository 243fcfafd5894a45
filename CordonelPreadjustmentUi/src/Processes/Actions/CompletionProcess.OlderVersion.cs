/*
 * For each enabled meter control, builds an unstarted task that writes three setup registers,
 * reads the meter's calibration registers into its calibrationResult and posts that result to a
 * web service keyed by the meter's PcbId. Each task then sets the control's Failed flag, shows a
 * display code in automatic mode, logs the outcome and pushes the application version as progress.
 * A shared helper, CheckAbort, is consulted after each write group. When it signals an abort, the
 * task returns at once and skips the outcome handling at the end. Any exception, including a
 * failed upload, is turned into a failed result rather than escaping the task.
 */
using CordonelPreadjustmentUi.Processes.Itinerary;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdfSharp.Pdf.IO;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Metrology.Measurements;
using Newtonsoft.Json;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class CompletionProcess : BaseProcess

    {
        public CompletionProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState,
            string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {

        }

        /// <summary>
        /// Hands back the tasks unstarted, so the caller is responsible for starting them and for
        /// reading their bool results.
        /// </summary>
        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // One delegate is shared by all meters; it touches only the meterctl passed in plus
            // the shared ProcessProgress, so several copies can run at once on different slots.
            var performer = new Func<MeterStateControl, bool>(meterctl =>
            {
                bool retval = true;
                pp.DebugMessage("Performing " + this.ProcessName + " procedure");

                try
                {
                    // Samplerate Register
                    bool writeResult = WriteRegisterSafe<int>(meterctl.Meter, "Samplerate", Register.Genesisflow.SampleRate, 10, true);
                    // When CheckAbort reports an abort, writeResult is returned directly,
                    // bypassing the Failed flag, the return note and the progress push at the end
                    // of this delegate.
                    if (CheckAbort(writeResult, meterctl)) return writeResult;


                    // Led Register
                    writeResult = WriteRegisterSafe<byte>(meterctl.Meter, "LED mode", Register.Genesisflow.LedMode, (byte)0x06, true);
                    if (CheckAbort(writeResult, meterctl)) return writeResult;


                    // calc offsets
                    writeResult = WriteRegisterSafe<int>(meterctl.Meter, "Store calibration", Register.Genesisflow.StoreCalibration, 1, false);
                    if (CheckAbort(writeResult, meterctl)) return writeResult;


                    pp.DebugMessage("Read out", meterctl.Slot, "CC");
                    // A single buffer is reused for every read; each ConvertTo call consumes it
                    // before the next ReadRegister overwrites it.
                    byte[] result;

                    // Collects each read's success flag, so one failed read doesn't stop the rest
                    // from being attempted and logged.
                    List<bool> listResults = new List<bool>();

                    listResults.Add(ReadRegister(meterctl.Meter, "MeterSize", Register.Genesisflow.MeterSize, out result));
                    // The conversion runs even if the read just reported failure; that failure
                    // only takes effect later, through the check on listResults.
                    meterctl.Meter.calibrationResult.MeterSize = RegisterConverter.ConvertTo<ushort>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "CalFactor1", Register.Genesisflow.CalFactor1, out result));
                    meterctl.Meter.calibrationResult.CalFactor1 = RegisterConverter.ConvertTo<uint>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "CalFactor2", Register.Genesisflow.CalFactor2, out result));
                    meterctl.Meter.calibrationResult.CalFactor2 = RegisterConverter.ConvertTo<uint>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "CalFactor3", Register.Genesisflow.CalFactor3, out result));
                    meterctl.Meter.calibrationResult.CalFactor3 = RegisterConverter.ConvertTo<uint>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset1", Register.Genesisflow.ZeroOffset1, out result));
                    meterctl.Meter.calibrationResult.ZeroOffset1 = RegisterConverter.ConvertTo<int>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset2", Register.Genesisflow.ZeroOffset2, out result));
                    meterctl.Meter.calibrationResult.ZeroOffset2 = RegisterConverter.ConvertTo<int>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "ZeroOffset3", Register.Genesisflow.ZeroOffset3, out result));
                    meterctl.Meter.calibrationResult.ZeroOffset3 = RegisterConverter.ConvertTo<int>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "FirstHitUpdatePeriod", Register.Genesisflow.FirstHitUpdatePeriod, out result));
                    meterctl.Meter.calibrationResult.FirstHitUpdatePeriod = RegisterConverter.ConvertTo<ushort>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "FirstHitShift", Register.Genesisflow.FirstHitShift, out result));
                    meterctl.Meter.calibrationResult.FirstHitShift = RegisterConverter.ConvertTo<ushort>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent1", Register.Genesisflow.FirstHitPercent1, out result));
                    meterctl.Meter.calibrationResult.FirstHitPercent1 = RegisterConverter.ConvertTo<ushort>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent2", Register.Genesisflow.FirstHitPercent2, out result));
                    meterctl.Meter.calibrationResult.FirstHitPercent2 = RegisterConverter.ConvertTo<ushort>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "FirstHitPercent3", Register.Genesisflow.FirstHitPercent3, out result));
                    meterctl.Meter.calibrationResult.FirstHitPercent3 = RegisterConverter.ConvertTo<ushort>(result);


                    // The three time-of-flight temperature offsets are read back here and end up
                    // in the uploaded result.
                    listResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset1", Register.Genesisflow.ToFTempOffset1, out result));
                    meterctl.Meter.calibrationResult.ToFTempOffset1 = RegisterConverter.ConvertTo<Int32>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset2", Register.Genesisflow.ToFTempOffset2, out result));
                    meterctl.Meter.calibrationResult.ToFTempOffset2 = RegisterConverter.ConvertTo<Int32>(result);

                    listResults.Add(ReadRegister(meterctl.Meter, "ToFTempOffset3", Register.Genesisflow.ToFTempOffset3, out result));
                    meterctl.Meter.calibrationResult.ToFTempOffset3 = RegisterConverter.ConvertTo<Int32>(result);

                    // If any of the 15 reads failed, writeResult is forced to false, so CheckAbort
                    // sees a single combined verdict for the whole read-out.
                    if (listResults.Any(a => !a))
                    {
                        writeResult = false;
                    }

                    if (CheckAbort(writeResult, meterctl)) return writeResult;


                    Exception postEx = new Exception();
                    int postResCode = 0;

                    // The call is synchronous despite its name; it returns success as a bool and
                    // hands back the response code and any exception through the ref parameters.
                    bool postReqRes = Jaltelio.Common.Logic.SoftwareAccessHelper.LocalWebRequest.PostRequestAsync(Jaltelio.Common.CommonCore.Configuration.ServiceUrls.PostGenesisCalibrationResultUrl()
                        + $"?PcbId={meterctl.Meter.PcbId}", ref postResCode, ref postEx, 8000, meterctl.Meter.calibrationResult);

                    // Throwing here sends control to the catch block, so an upload failure becomes
                    // retval = false and goes down the normal failure path with its return note.
                    if (!postReqRes)
                    {
                        meterctl.Meter.WriteLog($"Could not store CalibrationResults on server CODE {postResCode}EX:{postEx} ");
                        throw new Exception("Could not store CalibrationResults on server");
                    }
                    
                    // In automatic mode, the success display code is set as soon as the upload
                    // succeeds; the success branch below sets it again.
                    if (pp.IsAutomaticMode)
                    {
                        meterctl.Meter.SetProcessState(Consts.DisplayCodes.AMTTESTSUCCES);
                    }

                }

                catch (Exception ex)
                {
                    // Only the exception message reaches the debug log; the stack trace is
                    // dropped.
                    retval = false;
                    pp.DebugMessage("Error on " + this.ProcessName + " procedure");
                    pp.DebugMessage(ex.Message ?? "");
                }

                var arg1 = meterctl.Slot.ToString(pp.Setting.Culture);


                // Failed is the inverse of retval, so a caught exception or failed upload marks
                // the control as failed for later steps.
                meterctl.Failed = retval ? false : true;

                if (!retval)
                {
                    if (pp.IsAutomaticMode)
                    {
                        meterctl.Meter.SetProcessState(Consts.DisplayCodes.FLSENSORTESTERROR);
                    }

                    pp.DebugMessage(this.ProcessName + " procedure failed", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                    // The return note uses the localized completion-failed text for the configured
                    // culture.
                    pp.GenerateReturnNote(PreAdjustmentControl.PredefinedMessages.CompletionFailed(pp.Setting.Culture), meterctl);

                }
                else
                {
                    pp.DebugMessage(this.ProcessName + " procedure successful", meterctl.Slot, "APP", meterctl.Meter.PcbId);
                    if (pp.IsAutomaticMode)
                    {
                        meterctl.Meter.SetProcessState(Consts.DisplayCodes.AMTTESTSUCCES);
                    }
                }

                // This runs after both success and caught failure, reporting the version of the
                // running assembly; early CheckAbort returns never reach it.
                meterctl.Meter.PushProgress("CordonelPreadjustmentUi", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

                return retval;
            });

            // start tasks
            var MetersToProcess = MeterStateCtls.Where(e => e.IsEnabled).ToList();

            List<Task> returnTasks = new List<Task>();
            foreach (var meterctl in MetersToProcess)
            {
                // Each lambda captures its own loop variable, because C# gives every foreach
                // iteration a fresh meterctl; each task therefore targets a different meter.
                returnTasks.Add(new Task<bool>(() => performer(meterctl)));
            }


            return returnTasks;
        }
    }
}
