/*
 * Runs the zero-flow offset test on each enabled meter and writes a measured zero offset into the
 * meter. One outer task counts down a settling time, then starts one inner task per meter and
 * polls until all of them finish. Each inner task clears the meter's record buffer and polls it
 * until one path has enough lines. It then averages the valid lines' amplitudes and delta time of
 * flight, checks them against the configured limits, logs the results, logs in again and writes
 * the scaled mean delta time of flight to the matching zero-offset register. Single-path meters
 * are treated more leniently: failed checks do not stop the register write, and the write's result
 * is ignored.
 */
using CordonelPreadjustmentUi.Helper;
using CordonelPreadjustmentUi.Processes.Itinerary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;


namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class SPOffsetTestProcess : BaseProcess
    {
        public SPOffsetTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }
        /// <summary>
        /// Passes the base class's current progress object to doWorkProcess and returns its task
        /// list, whose task is not yet started.
        /// </summary>
        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }

        /// <summary>
        /// Wraps the whole test in one task, created with new Task and so not started here. Its
        /// bool is true whenever the settling countdown completes, whatever the per-meter results
        /// were.
        /// </summary>
        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // The enabled set is captured once, before the countdown, so enabling or disabling a
            // meter during settling does not change which meters are tested.
            var MetersToProcess = this.MeterStateCtls.Where(e => e.IsEnabled).ToList();
            List<Task> taskList = new List<Task>();
            taskList.Add(new Task<bool>(() =>
            {
                // Counts down from OffsetTestSettlingTime to zero inclusive, one second per step,
                // so a setting of 30 waits about 31 seconds. CheckAbort is asked each second, and
                // a true answer ends the outer task with false.
                for (int i = pp.Setting.OffsetTestSettlingTime; i >= 0; i--)
                {
                    if (this.CheckAbort(true))
                    {
                        return false;
                    }

                    pp.StatusLabel = $"{PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(pp.Setting.Culture)}{i.ToString(pp.Setting.Culture)}";
                    Thread.Sleep(1000);
                }
                List<Task> tasks = new List<Task>();
                foreach (var meterctl in MetersToProcess)
                {
                    // Clearing here, before the inner task starts, means the counts below see only
                    // lines recorded after settling.
                    meterctl.Meter.CurrentRecords.Clear();


                    tasks.Add(new Task<bool>(() =>
                    {
                        bool success = true;

                        bool tryCollectData = true;
                        MultiPathDataLogContainer<int> lastCount = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
                        // Each pass with at most one new line uses up one of these. At about 1.8 s
                        // per pass, 300 passes is roughly nine minutes. Running out fails the meter.
                        int timeouts = 300;
                        lastCount.Update(null, -1);
                        Thread.Sleep(1800);
                        // Path is a zero-based path index fixed at 2. Records carry a one-based
                        // channel, so this path is channel 3, and the same index later selects
                        // ZeroOffset3.
                        int Path = 2;
                        while (tryCollectData)
                        {
                            List<CalibrationRecord> measData = new List<CalibrationRecord>();
                            try
                            {
                                // The buffer is copied with ToList and retried once on an
                                // exception. A second failure marks the meter failed and ends the
                                // loop after this pass.
                                measData = meterctl.Meter.CurrentRecords.ToList();
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    measData = meterctl.Meter.CurrentRecords.ToList();
                                }
                                catch (Exception)
                                {
                                    success = false;
                                    tryCollectData = false;
                                }
                            }
                            // The progress shows the total across all channels against three times
                            // the per-path target, for example 412/600 with a target of 200 lines.
                            pp.StatusLabel = $"{PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetAqqFinished(pp.Setting.Culture)} {measData.Count}/{pp.Setting.OffsetTestNumberOfLines * 3}";
                            // This pause spaces the passes about 1.8 s apart, which the timeout
                            // budget above assumes.
                            Thread.Sleep(1800);
                            int lineCount = measData.Count(c => c.Channel == Path + 1);
                            int previousCount = lastCount.Get(0);
                            // A pass that adds at most one line on the path counts as a stall.
                            // With 10 lines before, 11 now uses up a timeout, while 12 does not.
                            if(lineCount <= previousCount + 1)
                            {
                                pp.DebugMessage($"Warn! Receive no new lines on path {Path}", meterctl.Slot, "DC", meterctl.Meter.PcbId);
                                timeouts--;
                            }
                            lastCount.Update(0, lineCount);
                            if (timeouts <= 0)
                            {
                                pp.DebugMessage($"Fatal timeout while collecting data. Please check LED singnal. Has {measData.Count} from {pp.Setting.OffsetTestNumberOfLines * 3}", meterctl.Slot, "DC", meterctl.Meter.PcbId);
                                success = false;
                            }

                            // CheckAbort receives the pass's result; when it returns true the
                            // inner task stops with that result, so a failed read or an exhausted
                            // timeout can end the task here.
                            if (CheckAbort(success, meterctl))
                            {
                                return success;
                            }

                            List<CalibrationRecord> receivedDataOnPath = measData.Where(c => c.Channel == Path + 1).ToList();
                            // More invalid lines than 10% of OffsetTestNumberOfLines fails the
                            // meter; with a target of 200, 21 invalid lines fail it. The break
                            // leaves the loop with success false, which is carried into the checks
                            // below.
                            if (receivedDataOnPath.Count(v => !v.IsValid) > pp.Setting.OffsetTestNumberOfLines * 0.1)
                            {
                                pp.DebugMessage($" To many bad data Packages {meterctl.Meter.Slot}; PATH {(Path + 1)}; Linecounter = {receivedDataOnPath.Count}");
                                success = false;
                                break;
                            }

                            // Collection ends once the path holds at least the target count, valid
                            // or not; the means below use only the valid lines.
                            if (receivedDataOnPath.Count >= pp.Setting.OffsetTestNumberOfLines)
                            {
                                success = true;
                                tryCollectData = false;
                            }
                            if (CheckAbort(success, meterctl))
                            {
                                return success;
                            }
                        }


                        MultiPathDataLogContainer<List<CalibrationRecord>> goodData = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);
                        MultiPathDataLogContainer<List<CalibrationRecord>> badData = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);

                        // The buffer is read again here, so lines that arrived after the last pass
                        // are included in both the good and the bad sets.
                        List<CalibrationRecord> part = meterctl.Meter.CurrentRecords.ToList().Where(c => c.Channel == Path + 1 && c.IsValid).ToList();
                        goodData.Update(Path, part);
                        part = meterctl.Meter.CurrentRecords.ToList().Where(c => c.Channel == Path + 1 && !c.IsValid).ToList();
                        badData.Update(Path, part);
                        pp.DebugMessage($"Calculating mean values", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);

                        MultiPathDataLogContainer<double> meanAverageAplitudesPositive = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                        MultiPathDataLogContainer<double> meanAverageAplitudesNegative = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                        MultiPathDataLogContainer<double> meanDeltaTimeOfFlight = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);

                        // Each mean is the plain arithmetic mean over the valid lines of the path.
                        double averageAplitudesPositive = goodData.Get(Path).Sum(ad => ad.AmplitudeUpV) / goodData.Get(Path).Count;
                        double averageAplitudesNegative = goodData.Get(Path).Sum(ad => ad.AmplitudeDownV) / goodData.Get(Path).Count;
                        double deltaTimeOfFlight = goodData.Get(Path).Sum(ad => ad.DeltaTimeOfFlightS) / goodData.Get(Path).Count;

                        // A zero mean, or none for want of valid lines, fails only meters with more
                        // than one path. Single-path meters carry on to the offset write.
                        if (averageAplitudesPositive == 0 || averageAplitudesNegative == 0 || deltaTimeOfFlight == 0 || goodData.Get(Path).Count == 0)
                        {
                            pp.DebugMessage($"Mean value is zero at {meterctl.Meter.Slot}; PATH{Path + 1}", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            if (pp.Setting.NumberOfPaths != 1)
                            {
                                success = false;
                            }
                        }
                        // success can still be false from the bad-data break above, in which case
                        // this call receives false even for a single-path meter.
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }

                        meanAverageAplitudesPositive.Update(Path, averageAplitudesPositive);
                        meanAverageAplitudesNegative.Update(Path, averageAplitudesNegative);
                        meanDeltaTimeOfFlight.Update(Path, deltaTimeOfFlight);

                        bool badDataTestOk = true;
                        bool amplitudeTestOk = true;
                        bool deltaTofTestoK = true;

                        // This bad-data count comes from the fresh read, so it can differ from the
                        // invalid count tested in the loop.
                        pp.DebugMessage($"Bad data at PATH{Path + 1}:{badData.Get(Path).Count()}", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        // A bad-data count above the limit clears badDataTestOk.
                        if (badData.Get(Path).Count() > pp.Setting.OffsetTestBadDataLimit)
                        {
                            badDataTestOk = false;
                            pp.DebugMessage($"Bad datacheck failed!", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        }
                        pp.DebugMessage($"Average positive amplitude, PATH{Path + 1}:  {Math.Round(meanAverageAplitudesPositive.Get(Path), 2).ToString("000.00")}mV", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        pp.DebugMessage($"Average negative amplitude, PATH{Path + 1}:  {Math.Round(meanAverageAplitudesNegative.Get(Path), 2).ToString("000.00")}mV", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                                            
                        meterctl.Meter.calibrationResult.AddAdditionalLog($"Offset Average positive amplitude PATH {Path + 1}", Math.Round(meanAverageAplitudesPositive.Get(Path), 2).ToString("000.00") + "mV");
                        meterctl.Meter.calibrationResult.AddAdditionalLog($"Offset Average negative amplitude PATH {Path + 1}", Math.Round(meanAverageAplitudesNegative.Get(Path), 2).ToString("000.00") + "mV");
                        // Both means must lie within OffsetTestLowerVoltageLimitMV to
                        // OffsetTestUpperVoltageLimitMV, with both ends allowed. The means are
                        // compared to these limits as they are, with no unit scaling.
                        if (meanAverageAplitudesPositive.Get(Path) > pp.Setting.OffsetTestUpperVoltageLimitMV || meanAverageAplitudesPositive.Get(Path) < pp.Setting.OffsetTestLowerVoltageLimitMV || meanAverageAplitudesNegative.Get(Path) < pp.Setting.OffsetTestLowerVoltageLimitMV || meanAverageAplitudesNegative.Get(Path) > pp.Setting.OffsetTestUpperVoltageLimitMV)
                        {
                            amplitudeTestOk = false;
                            pp.DebugMessage($"Amplitude check failed!", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                        }
                        // The raw mean is in seconds; the picosecond figure multiplies it by 10^12.
                        pp.DebugMessage($"Average delta time of flight valuePATH{Path + 1}:  Raw{meanDeltaTimeOfFlight.Get(Path)} -> in picoseconds= {Math.Round(meanDeltaTimeOfFlight.Get(Path) * Math.Pow(10, 12), 2).ToString("000.00")}", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);                            
                        meterctl.Meter.calibrationResult.AddAdditionalLog($"Offset Average delta time of flight value PATH {Path + 1} RAW ", $"{meanDeltaTimeOfFlight.Get(Path)}");
                        meterctl.Meter.calibrationResult.AddAdditionalLog($"Offset Average delta time of flight value PATH {Path + 1} picoseconds ", $"{Math.Round(meanDeltaTimeOfFlight.Get(Path) * Math.Pow(10, 12), 2).ToString("000.00")}");
                        // The ±OffsetTestOffsetLimitPS window is applied to the picosecond figure.
                        if (meanDeltaTimeOfFlight.Get(Path) * Math.Pow(10, 12) > pp.Setting.OffsetTestOffsetLimitPS || meanDeltaTimeOfFlight.Get(Path) * Math.Pow(10, 12) < -pp.Setting.OffsetTestOffsetLimitPS)
                        {
                            // With a limit of 50 ps, a mean of 6e-11 s gives 60 ps and fails,
                            // while -4e-11 s gives -40 ps and passes.
                            pp.DebugMessage($"Delta time of flight check failed", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                            deltaTofTestoK = false;
                        }

                        // On a multi-path meter a failed check is passed to CheckAbort as false.
                        // On a single-path meter the failures are only logged and the offset is
                        // still written.
                        if (!badDataTestOk || !amplitudeTestOk || !deltaTofTestoK)
                        {
                            pp.DebugMessage($"Skip offset test at least one test is failed", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                            if (pp.Setting.NumberOfPaths != 1)
                            {
                                if (CheckAbort(false, meterctl))
                                {
                                    return false;
                                }
                            }
                        }

                        // The login is renewed before the register write, and its result replaces
                        // success, so any earlier false that CheckAbort did not stop on is
                        // overwritten here.
                        success = meterctl.Meter.ReLogin();
                        if (CheckAbort(success, meterctl))
                        {
                            return success;
                        }
                        // The offset is the mean delta time of flight in seconds times 2^40,
                        // truncated toward zero by the int cast. For example, 5e-11 s gives
                        // 1,099,511,627,776 × 5e-11 ≈ 54.98, written as 54.
                        int meanZeroOffset = (int)(meanDeltaTimeOfFlight.Get(Path) * Math.Pow(2, 40));
                        // The ?? "" keeps the status label non-null if the message lookup returns
                        // null.
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture) ?? "";
                        string reg = string.Empty;
                        // Path indexes 0, 1 and 2 select zero-offset registers 1, 2 and 3; any
                        // other value falls back to register 1.
                        switch (Path)
                        {
                            case 0:
                                reg = Register.Genesisflow.ZeroOffset1;
                                break;
                            case 1:
                                reg = Register.Genesisflow.ZeroOffset2;
                                break;
                            case 2:
                                reg = Register.Genesisflow.ZeroOffset3;
                                break;
                            default:
                                reg = Register.Genesisflow.ZeroOffset1;
                                break;
                        }

                        if (pp.Setting.NumberOfPaths != 1)
                        {
                            success = this.WriteRegisterSafe<int>(meterctl.Meter, $"Zero flow offset Path {Path + 1}", reg, meanZeroOffset, true);
                            if (CheckAbort(success, meterctl))
                            {
                                return success;
                            }
                        }
                        else
                        {
                            // For single-path meters the write result is discarded and the task
                            // reports success.
                            success = this.WriteRegisterSafe<int>(meterctl.Meter, $"Zero flow offset Path {Path + 1}", reg, meanZeroOffset, true);
                            success = true;
                        }
                        return success;
                    }));
                }
                // All inner tasks start together, one per meter. The outer task polls once a
                // second until every one has completed and does not read their bool results.
                tasks.ForEach(t => t.Start());
                while (tasks.Any(t => !t.IsCompleted))
                {
                    Thread.Sleep(1000);
                }
                return true;
            }));
            return taskList;
        }



    }
}
