/*
 * Builds the unstarted tasks for the preparation step: one per enabled temperature flange control
 * and one per enabled meter control. Flange tasks only start data recording. Each meter task
 * labels its control from the PCB id and starts recording. It then writes calibration factors,
 * optional zero-flow offsets, sample rate, meter size, LED mode and the trigger flag, and finally
 * register values fetched as JSON from the final-check service. After each checked write,
 * CheckAbort decides whether the meter's task stops there with the current result, and the caller
 * must start the returned tasks.
 */
namespace CordonelPreadjustmentUi.Processes.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using global::Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
    using global::Jaltelio.Common.Logic.SoftwareAccessHelper;

    using global::CordonelPreadjustmentUi.Processes.Itinerary;

    using Newtonsoft.Json;

    using PreAdjustmentControl;

    /// <summary>
    /// Preparation step of the process sequence; construction is passed straight to BaseProcess and
    /// only the work-building entry point is overridden.
    /// </summary>
    public class PreparationProcess : BaseProcess
    {
        #region Constructors and Destructors

        public PreparationProcess(
            string processName,
            StatusPanelItems panelState,
            string performMessage,
            string failedMessage,
            int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The tasks are created with new Task and are not running when returned, so no meter is
        /// touched until the caller starts them.
        /// </summary>
        public override List<Task> StartWork()
        {
            return this.doWorkProcess(this.CurrentProcessProgress);
        }

        /// <summary>
        /// The lambdas read pp.Setting when they run, not when they are built, so settings changed
        /// between building and starting are the ones used.
        /// </summary>
        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // Enabled state is sampled once here, so a control enabled or disabled after this call
            // does not change which meters get a task.
            var MetersToProcess = this.MeterStateCtls.Where(e => e.IsEnabled).ToList();
            var taskList = new List<Task>();

            // Flange controls are filtered separately, and their tasks return true once
            // StartRecordData has returned.
            foreach (var tempMeterStateCtl in this.TempMeterStateCtls.Where(en => en.IsEnabled))
            {
                taskList.Add(
                    new Task<bool>(
                        () =>
                            {
                                tempMeterStateCtl.Meter.StartRecordData(0);
                                return true;
                            },
                        CancellationToken.None)); // NG
            }

            // Each iteration's meterctl is a fresh variable, so every lambda captures its own
            // control rather than the last one.
            foreach (var meterctl in MetersToProcess)
            {
                taskList.Add(
                    new Task<bool>(
                        () =>
                            {
                                // The id is set before any register access, so a control is
                                // labelled even if the first write aborts; a null or empty PcbId
                                // gives "Unknown".
                                meterctl.Id = string.IsNullOrEmpty(meterctl.Meter.PcbId)
                                                  ? "Unknown"
                                                  : $"Pcb:{meterctl.Meter.PcbId}";
                                meterctl.Meter.StartRecordData(0);
                                // success stays false only until the first write; from then on it
                                // holds the result of the latest write that assigns it.
                                var success = false;
                                
                              #region "--- CalFaktor Schreiben ---"

                                // NumberOfPaths selects how many of the three factors are written:
                                // 2 writes CalFactor1 and CalFactor2, 0 writes none, and any value
                                // above 3 still writes only three.
                                if (pp.Setting.NumberOfPaths > 0)
                                {
                                    success = this.WriteRegisterSafe<int>(
                                        meterctl.Meter,
                                        "Calibration factor1",
                                        Register.Genesisflow.CalFactor1,
                                        pp.Setting.CalFactor1,
                                        true);
                                    // When CheckAbort returns true for a write result, the task
                                    // ends with that value and skips every later register for this
                                    // meter.
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }

                                if (pp.Setting.NumberOfPaths > 1)
                                {
                                    success = this.WriteRegisterSafe<int>(
                                        meterctl.Meter,
                                        "Calibration factor2",
                                        Register.Genesisflow.CalFactor2,
                                        pp.Setting.CalFactor2,
                                        true);
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }

                                if (pp.Setting.NumberOfPaths > 2)
                                {
                                    success = this.WriteRegisterSafe<int>(
                                        meterctl.Meter,
                                        "Calibration factor3",
                                        Register.Genesisflow.CalFactor3,
                                        pp.Setting.CalFactor3,
                                        true);
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }

                                // Offsets are written only when the offset test is enabled, and
                                // they follow the same path count as the calibration factors.
                                if (pp.Setting.doOffsetTest)
                                {
                                    if (pp.Setting.NumberOfPaths > 0)
                                    {
                                        success = this.WriteRegisterSafe<int>(
                                            meterctl.Meter,
                                            "Zeroflow offset1",
                                            Register.Genesisflow.ZeroOffset1,
                                            pp.Setting.ZeroOffset1,
                                            true);
                                        if (this.CheckAbort(success, meterctl))
                                        {
                                            return success;
                                        }
                                    }
                                    
                                    if (pp.Setting.NumberOfPaths > 1)
                                    {
                                        success = this.WriteRegisterSafe<int>(
                                            meterctl.Meter,
                                            "Zeroflow offset2",
                                            Register.Genesisflow.ZeroOffset2,
                                            pp.Setting.ZeroOffset2,
                                            true);
                                        if (this.CheckAbort(success, meterctl))
                                        {
                                            return success;
                                        }
                                    }

                                    if (pp.Setting.NumberOfPaths > 2)
                                    {
                                        success = this.WriteRegisterSafe<int>(
                                            meterctl.Meter,
                                            "Zeroflow offset3",
                                            Register.Genesisflow.ZeroOffset3,
                                            pp.Setting.ZeroOffset3,
                                            true);
                                        if (this.CheckAbort(success, meterctl))
                                        {
                                            return success;
                                        }
                                    }
                                }
                              #endregion "--- CalFaktor ---"

                                // Both settings are added to the meter's calibration log before
                                // the sample rate write, so they are logged even if that write
                                // aborts.
                                meterctl.Meter.calibrationResult.AddAdditionalLog(
                                    "OffsetTestNumberOfLines",
                                    pp.Setting.OffsetTestNumberOfLines.ToString());

                                meterctl.Meter.calibrationResult.AddAdditionalLog(
                                    "Samplerate",
                                    pp.Setting.Samplerate.ToString());

                                // Samplerate schreiben
                                success = this.WriteRegisterSafe<int>(
                                    meterctl.Meter,
                                    "Samplerate",
                                    Register.Genesisflow.SampleRate,
                                    pp.Setting.Samplerate,
                                    true);
                                if (this.CheckAbort(success, meterctl))
                                {
                                    return success;
                                }

                                // Both branches issue the same meter size write, but only the
                                // production branch stores its result in success before
                                // CheckAbort.
                                if (pp.Setting.Production)
                                {
                                    // meterSize == RegisterValue
                                    success = this.WriteRegisterSafe<int>(
                                        meterctl.Meter,
                                        "Metersize",
                                        Register.Genesisflow.MeterSize,
                                        pp.Setting.MeterSize.GetHashCode(),
                                        false);
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }
                                else
                                {
                                    // EEprom-Schonung fake Write
                                    this.WriteRegisterSafe<int>(
                                        meterctl.Meter,
                                        "Metersize",
                                        Register.Genesisflow.MeterSize,
                                        pp.Setting.MeterSize.GetHashCode(),
                                        false);
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }

                                // LEDMode Anzeige
                                success = this.WriteRegisterSafe<int>(
                                    meterctl.Meter,
                                    "LED mode",
                                    Register.Genesisflow.LedMode,
                                    pp.Setting.LedMode.GetHashCode(),
                                    true);

                                if (this.CheckAbort(success, meterctl))
                                {
                                    return success;
                                }

                                // TriggerActive is set to 1 on every meter whose task gets this
                                // far.
                                success = this.WriteRegisterSafe<int>(
                                    meterctl.Meter,
                                    "TriggerActive",
                                    Register.Genesisflow.TriggerActive,
                                    1,
                                    false);
                                if (this.CheckAbort(success, meterctl))
                                {
                                    return success;
                                }
                                
                                if (this.CheckAbort(success, meterctl))
                                {
                                    return success;
                                }

                                // The meter size value goes into the query string of a GET to the
                                // final-check service; the returned JSON maps register names to
                                // unsigned values that are written below.
                                var resultJsonString = LocalWebRequest.GetRequest(
                                    $"{Jaltelio.Common.CommonCore.Configuration.ServiceUrls.GenesisFinalCheckServiceUrl()}GetMetersizeProgrammingData?MeterSize={pp.Setting.MeterSize.GetHashCode()}",
                                    2000,
                                    null,
                                    false);

                                // Generische-Liste aus JSON auslesen
                                // Convert from string to dictionary object
                                var registerValues = JsonConvert.DeserializeObject<Dictionary<string, uint>>(resultJsonString);

                                // Exceptions from the register lookup or the DelayedLedOff write
                                // are caught and ignored, so the meter goes on to the service
                                // values; a CheckAbort return inside the block still ends the
                                // task.
                                try
                                {
                                    // The write is attempted only when the meter's register
                                    // dictionary holds an entry with this register name.
                                    if (meterctl.Meter.GetRegistersDic().Any(a => a.Key.RegisterName == "GENESISFLOW_DelayedLedOff"))
                                    {
                                        //Setzen von "DelayedLedOff" auf 2h = 7200
                                        success = this.WriteRegisterSafe<int>(
                                                        meterctl.Meter,
                                                        "ledDelay",
                                                        "GENESISFLOW_DelayedLedOff",  // 7200
                                                        7200,
                                                        false);
                                        if (this.CheckAbort(success, meterctl))
                                        {
                                            return success;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // continue 
                                }

                                // Each key is used both as the description and as the register
                                // name, and writes stop at the first one CheckAbort rejects. A
                                // service entry for DelayedLedOff is written after, and so
                                // replaces, the 7200 set above.
                                foreach (var pair in registerValues)
                                {
                                    success = this.WriteRegisterSafe<uint>(
                                                  meterctl.Meter,
                                                  pair.Key,
                                                  pair.Key,
                                                  pair.Value,
                                                  false);
                                    if (this.CheckAbort(success, meterctl))
                                    {
                                        return success;
                                    }
                                }

                                // Returns the result of the last assigning write. With an empty
                                // dictionary, that is the DelayedLedOff result if the register
                                // exists, otherwise the TriggerActive result.
                                return success;
                            },
                        CancellationToken.None));
            }

            // Flange tasks come first in the list, followed by one task per enabled meter in
            // MetersToProcess order.
            return taskList;
        }

        /// <summary>
        /// Returns a new array in reverse byte order; Enumerable.Reverse leaves the input array as
        /// it was.
        /// </summary>
        private static byte[] ReverseBytes(byte[] bytes)
        {
            return bytes.Reverse().ToArray();
        }

        #endregion
    }
}
