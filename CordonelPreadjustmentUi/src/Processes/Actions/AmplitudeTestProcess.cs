/*
 * Sweeps the first-hit level percentage on each enabled meter, measures the mean time of flight
 * per path at every level, and writes back the interior level whose nearest jump in those means,
 * looking up or down, is farthest away. StartWork builds one unstarted Task<bool> per enabled
 * meter control. Each task sets up the trigger registers and sweeps AmpTestPercentageStart to
 * AmpTestPercentageStop, calling RecordData at each level and keeping one mean per level and path.
 * CalculateOptimalPoint then combines the lists from CalculateNearestDistanceLeft and
 * CalculateNearestDistanceRight; the result is range-checked and written, and the trigger sequence
 * runs again. Every step passes its result to CheckAbort, and a true answer ends the task with the
 * value that was checked.
 */
using CordonelPreadjustmentUi.Helper.Extensions;
using CordonelPreadjustmentUi.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using CordonelPreadjustmentUi.Processes.Itinerary;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class AmplitudeTestProcess : BaseProcess
    {

        public AmplitudeTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {

        }

        /// <summary>
        /// The tasks are created but not started, so the caller must start them and can then read
        /// each bool result; with no enabled meter controls the list is empty.
        /// </summary>
        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // Only enabled controls get a task, in the order MeterStateCtls yields them.
            var ctls = MeterStateCtls.Where(e => e.IsEnabled).ToList();
            List<Task> res = new List<Task>();
            foreach (var meterctl in ctls)
            {
                // Begin Task

                res.Add(new Task<bool>(() =>
                {
                    pp.DebugMessage("Performing " + ProcessName + " procedure", null, "CC", "");
                    string checkMessage = string.Empty;

                    // TofMean collects one mean per sweep step for each path, so with Start 10 and
                    // Stop 30 each path's list ends with 21 means, index 0 belonging to level 10;
                    // optimalPoints receives one level per path after the sweep.
                    MultiPathDataLogContainer<int> optimalPoints = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
                    MultiPathDataLogContainer<List<double>> TofMean = new MultiPathDataLogContainer<List<double>>(pp.Setting.NumberOfPaths);
                    // A null path index is the same form RecordData uses to start fresh lists
                    // before collecting.
                    TofMean.Update(null, new List<double>());

                    bool Ok = false;

                    // When enabled, a header with slot, PCB id, timestamp and user name goes to
                    // the meter's data log; RecordData sets logAmpTest again at each recording
                    // regardless of this setting.
                    if (pp.Setting.AmpTestGenerateLogfiles == true)
                    {
                        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        string logHeader = string.Format(
                            "Genesis ZeroFlowOffsetCalibration {0}; PCB ID = {1}; Date = {2}; Operator = {3}\n",
                            meterctl.Meter.Slot, meterctl.Meter.PcbId, timestamp, Environment.UserName
                        );
                        meterctl.Meter.DataLog(logHeader);
                        meterctl.Meter.logAmpTest = true;
                        pp.DebugMessage(" Start logging", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    // Setting update period to 1 sec
                    Ok = false;
                    // Update period 1 stays in force for the whole sweep and is raised to 10 only
                    // after the new percentages are written.
                    Ok = WriteRegisterSafe(meterctl.Meter, "First hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 1, true);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    // Each write is followed by a 150 ms pause; the TriggerActive result reaches the
                    // CheckAbort at the start of the sweep.
                    Ok = WriteRegisterSafe(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);

                    Ok = false;
                    Ok = WriteRegisterSafe(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4, true);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);

                    Ok = false;
                    Ok = WriteRegisterSafe(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);
                    Thread.Sleep(150);
                    pp.DebugMessage("Start first hit level percentage sweep ", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);

                    // Start and Stop are both included; if Start exceeds Stop no level is measured
                    // and TofMean stays empty.
                    for (int percentage = pp.Setting.AmpTestPercentageStart; percentage <= pp.Setting.AmpTestPercentageStop; percentage++)
                    {
                        // Abort Test
                        if (CheckAbort(Ok, meterctl))
                            return Ok;

                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + percentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture);
                        Ok = false;

                        // Set new percentage value
                        Ok = WriteRegisterSafe(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent1, percentage, true);
                        if (CheckAbort(Ok, meterctl))
                            return Ok;
                        // With NumberOfPaths 1 only FirstHitPercent1 is written; paths beyond the
                        // third get no register of their own during the sweep.
                        if (pp.Setting.NumberOfPaths > 1)
                        {
                            Ok = WriteRegisterSafe(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent2, percentage, true);
                            if (CheckAbort(Ok, meterctl))
                                return Ok;
                        }

                        if (pp.Setting.NumberOfPaths > 2)
                        {
                            Ok = WriteRegisterSafe(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent3, percentage, true);
                            if (CheckAbort(Ok, meterctl))
                                return Ok;
                        }

                        // Five 200 ms sleeps give one second at the new level before recording
                        // starts.
                        for (int d = 0; d < 5; d++)
                            Thread.Sleep(200);

                        // RecordData's result replaces Ok, and a recollect replaces it again, so a
                        // failed activity check from the first pass is overwritten by the second.
                        Ok = RecordData(pp, meterctl, Ok, percentage);

                        // Check for empty group
                        bool recollect = false;

                        // Only the list at index 1 is tested for emptiness, and at most one extra
                        // recording runs; an empty list after the recollect is not retried.
                        if (!meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(1).Any())
                        {
                            pp.StatusLabel = string.Format("No Data for Path {0}. Start one recollect", 1);
                            recollect = true;
                        }

                        if (recollect)
                        {
                            Ok = RecordData(pp, meterctl, Ok, percentage);
                        }

                        // Calc mean
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + percentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; 0s";
                        // A failed activity check, or a zero mean on some path, aborts.
                        if (CheckAbort(Ok, meterctl))
                            return Ok;
                        // This loop runs over the meter's own path count while TofMean was sized
                        // from NumberOfPaths, so Get(i) on TofMean relies on both counts agreeing.
                        for (ushort i = 0; i < meterctl.Meter.listOfTotalTimeOfFlightSPerPath.GetPathCount(); i++)
                        {
                            double meanTof = meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(i).ToList().Mean();

                            pp.DebugMessage(string.Format("Calculate mean value {0} at {1}; PATH{2}", meanTof, meterctl.Meter.Slot, (i + 1).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // An exact zero mean is logged under a separate "PATH n" entry before
                            // CheckAbort is asked; if it declines to abort, the zero is still
                            // logged and appended like any other mean.
                            if (meanTof == 0)
                            {
                                pp.DebugMessage(string.Format("Mean value is zero at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (i + 1).ToString(pp.Setting.Culture), Math.Round(meanTof, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                                meterctl.Meter.calibrationResult.AddAdditionalLog($"PATH {i + 1}", Math.Round(meanTof, 4).ToString("000.0000", pp.Setting.Culture) ?? "");
                                if (CheckAbort(false, meterctl))
                                    return false;
                            }
                            pp.DebugMessage(string.Format("Mean value at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (i + 1).ToString(pp.Setting.Culture), Math.Round(meanTof, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test Mean value PATH {i + 1}", $"at {percentage}={Math.Round(meanTof, 4).ToString("000.0000", pp.Setting.Culture)}");

                            // Add mean value to list for optimal point calculation
                            List<double> pathMeans = TofMean.Get(i).ToList();
                            // The path's list is copied, extended and written back, so TofMean
                            // holds the new mean only after the Update call.
                            pathMeans.Add(meanTof);
                            TofMean.Update(i, pathMeans);
                        }
                        // End MeanCalc
                    }
                    // End Loop first hit level percentage sweep

                    var distanceLeft = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    var distanceRight = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    // Calc optimal point
                    pp.DebugMessage("Start calculating optimal points", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    // Each path is evaluated independently; distanceLeft and distanceRight keep
                    // that path's largest left and right distances for CheckDistance.
                    for (ushort j = 0; j < TofMean.GetPathCount(); j++)
                    {
                        // NotOk true means no usable interior level was found. optimalPoints then holds 0
                        // for this path.
                        bool NotOk = CalculateOptimalPoint(pp, meterctl.Meter.Slot, TofMean.Get(j).ToList(), out double distanceLeftForPath, out double distanceRightForPath, out int OptimalPoint);

                        // The three containers are filled even when the calculation failed, so any
                        // later loop sees 0 as that path's point.
                        optimalPoints.Update(j, OptimalPoint);
                        distanceLeft.Update(j, distanceLeftForPath);
                        distanceRight.Update(j, distanceRightForPath);

                        if (NotOk == false)
                        {
                            meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test OptimalPoint PATH {j + 1}", optimalPoints.Get(j).ToString(pp.Setting.Culture));
                            pp.DebugMessage(string.Format("Optimal point calculation successful PATH{0}; Value = {1}", (j + 1), optimalPoints.Get(j).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        }
                        if (NotOk == true)
                        {
                            meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test OptimalPoint PATH {j + 1}", "NaN");
                            pp.DebugMessage(string.Format("Optimal point calculation failed, PATH{0}", (j + 1)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // CheckAbort receives false here, and the early return hands back
                            // false.
                            if (CheckAbort(!NotOk, meterctl))
                                return !NotOk;
                        }
                    }

                    // Check optimal point(s)
                    pp.DebugMessage("Start optimal point values check", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    // Every path is checked and logged before the decision, so one failing path
                    // does not hide the messages of the others.
                    bool optimalPointsOk = true;
                    for (ushort i = 0; i < optimalPoints.GetPathCount(); i++)
                    {
                        if (CheckOptimalPoint(pp, optimalPoints.Get(i), out checkMessage, meterctl.Meter.Slot) == false)
                            optimalPointsOk = false;

                        pp.DebugMessage(string.Format("{0}, PATH{1}", checkMessage, (i + 1)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    if (CheckAbort(optimalPointsOk, meterctl))
                        return optimalPointsOk;

                    // Check distances
                    bool distancesOk = true;
                    // CheckDistance returns true for every path, so distancesOk stays true and
                    // this loop only logs each path's distances.
                    for (ushort i = 0; i < distanceLeft.GetPathCount(); i++)
                    {
                        if (CheckDistance(pp, distanceLeft.Get(i), distanceRight.Get(i), out checkMessage, meterctl.Meter.Slot) == false)
                            distancesOk = false;

                        pp.DebugMessage(string.Format("{0}, PATH{1}", checkMessage, (i + 1)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    if (CheckAbort(distancesOk, meterctl))
                        return distancesOk;

                    pp.DebugMessage("Start writing to percentage registers", meterctl.Meter.Slot, "CC", meterctl.Meter.PcbId);
                    // Set new First Hit Level Percentage registers
                    for (ushort i = 0; i < optimalPoints.GetPathCount(); i++)
                    {
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);

                        Ok = false;
                        string RegisterName = string.Empty;
                        // Path index 0, 1 and 2 map to FirstHitPercent1, 2 and 3; any further
                        // index also writes FirstHitPercent1, after path 0's value.
                        switch (i)
                        {
                            case 0:
                                RegisterName = Register.Genesisflow.FirstHitPercent1;
                                break;
                            case 1:
                                RegisterName = Register.Genesisflow.FirstHitPercent2;
                                break;
                            case 2:
                                RegisterName = Register.Genesisflow.FirstHitPercent3;
                                break;
                            default:
                                RegisterName = Register.Genesisflow.FirstHitPercent1;
                                break;
                        }
                        Ok = WriteRegisterSafe(meterctl.Meter, "Percentage", RegisterName, optimalPoints.Get(i), true);
                        if (CheckAbort(Ok, meterctl))
                            return Ok;
                    }

                    // Consistency check
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    // The period goes from the sweep value 1 to 10, then five 300 ms sleeps wait
                    // 1.5 s before the trigger sequence is repeated.
                    Ok = WriteRegisterSafe(meterctl.Meter, "first hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 10, true);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;

                    for (int x = 0; x < 5; x++)
                        Thread.Sleep(300);

                    // Restore settings
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    // Same idle, shift, active sequence as before the sweep.
                    Ok = WriteRegisterSafe(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4, true);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl))
                        return Ok;

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);
                    Thread.Sleep(150);


                    // Abort Test
                    if (CheckAbort(Ok, meterctl))
                        return Ok;
                    // On reaching this line, Ok is the TriggerActive write result that CheckAbort
                    // just declined to act on.
                    return Ok;
                }));
            }
            return res;
        }

        // Data recording
        private bool RecordData(ProcessProgress pp, MeterStateControl meterctl, bool Ok, int FirstHitLevelPercentage)
        {
            //Start new list of data recording
            meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());

            //Start new log file
            meterctl.Meter.logAmpTest = true;
            // The per-path lists were reset above, so the means and the emptiness check that
            // follow see only values gathered after this reset; the method adds no values itself.
            pp.DebugMessage("Start collecting data", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);

            // The Ok argument comes back unchanged only when AmpTestTofRecordingTime is 0 or less;
            // otherwise the last activity check decides the result.
            for (int Time = 0; Time < pp.Setting.AmpTestTofRecordingTime; Time++)
            {
                // One second is slept only on multiples of AmpTestActivityCheckInverval, so
                // recording time 10 with interval 2 sleeps at Time 0, 2, 4, 6 and 8, about 5 s,
                // while the label counts down 10, 8, 6, 4, 2. An interval of 0 makes the integer
                // modulo throw DivideByZeroException.
                if ((Time % pp.Setting.AmpTestActivityCheckInverval).Equals(0))
                {
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + FirstHitLevelPercentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; " + (pp.Setting.AmpTestTofRecordingTime - Time).ToString(pp.Setting.Culture) + "s";
                    Thread.Sleep(1000);

                    // Each check replaces Ok, so an earlier failure only produces the debug
                    // message below and does not survive a later passing check.
                    Ok = ActivityCheck(pp, meterctl.Meter.listOfTotalTimeOfFlightSPerPath, pp.Setting.AmpTestTofRecordingTime);
                    if (Ok == false)
                    {
                        pp.DebugMessage("Activity check failed", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }
                }
            }
            return Ok;
        }

        // Optimal value calculation
        private bool CalculateOptimalPoint(ProcessProgress pp, int Slot, List<double> TofAvg, out double left, out double right, out int xAtOptimalPoint)
        {
            // Returns true on failure, the opposite of the other bool results here;
            // xAtOptimalPoint stays 0 and failed stays true unless some interior entry exceeds
            // zero.
            List<double> overAllDistanceResult = new List<double>();
            xAtOptimalPoint = 0;
            bool failed = true;
            left = 0;
            right = 0;

            // TofAvg index k holds level AmpTestPercentageStart + k, one mean per sweep step, so
            // PropMin..PropMax must lie inside the sweep or ElementAt throws. The distance lists
            // hold level PropMin + k at index k.
            List<double> nearestDistanceLeftValues = CalculateNearestDistanceLeft(pp, TofAvg, out left);
            // left and right end as the largest entry of each list, not as values tied to the
            // chosen level.
            List<double> nearestDistanceRightValues = CalculateNearestDistanceRight(pp, TofAvg, out right);

            for (ushort i = 0; i < nearestDistanceLeftValues.Count(); i++)
            {
                double LeftDistance = nearestDistanceLeftValues.ElementAt(i);
                double RightDistance = nearestDistanceRightValues.ElementAt(i);
                Thread.Sleep(10);
                // Both lists hold one entry per level from PropMin to PropMax, so index i pairs
                // the same level, and the smaller distance says how far that level is from the
                // nearer jump.
                overAllDistanceResult.Add(Math.Min(LeftDistance , RightDistance));
            }

            // HighestValue starts at 0 with a strict comparison, so the first index reaching the
            // maximum wins, an all-zero interior leaves failed true, and with fewer than three
            // entries no index is interior.
            double HighestValue = 0;
            for (short i = 0; i < overAllDistanceResult.Count(); i++)
            {
                // Index 0 excludes the first entry; the last is excluded through TofAvg's count,
                // which matches the last distance entry only when PropMin..PropMax covers exactly
                // the whole sweep.
                if (!i.Equals(0) && !i.Equals((short)(TofAvg.Count() - 1)))
                {
                    if (overAllDistanceResult.ElementAt(i) > HighestValue)
                    {
                        HighestValue = overAllDistanceResult.ElementAt(i);
                        // The winning index becomes a level by adding AmpTestFirstHitLevelPropMin.
                        // Take PropMin 0, PropMax 4, trigger 0.5 and means 10, 10.1, 10.2, 11, 11.1.
                        // Left gives 3, 2, 1, 1, 0 and right gives 0, 1, 2, 1, 2. The minima are
                        // 0, 1, 1, 1, 0, so index 1 wins and the level is PropMin + 1.
                        xAtOptimalPoint = i + pp.Setting.AmpTestFirstHitLevelPropMin;
                        failed = false;
                    }
                }
            }
            return failed;
        }

        // Calculate point on the left to the next distance
        private List<double> CalculateNearestDistanceLeft(ProcessProgress pp, List<double> TofAvg, out double left)
        {
            List<double> result = new List<double>();

            double distance = 0;
            bool jumpFound = false;
            left = 0;

            // For each level i from PropMin up, the inner loop finds the first level j at or above
            // i whose mean exceeds mean(i) by more than AmpTestTriggerValue and records j - i;
            // without such a level the distance up to PropMax is used, so the top level gets 0 for
            // a non-negative trigger.
            for (int i = pp.Setting.AmpTestFirstHitLevelPropMin; i <= pp.Setting.AmpTestFirstHitLevelPropMax; i++)
            {
                jumpFound = false;

                for (int j = i; j <= pp.Setting.AmpTestFirstHitLevelPropMax; j++)
                {
                    if (((TofAvg.ElementAt(j - pp.Setting.AmpTestPercentageStart)) - (TofAvg.ElementAt(i - pp.Setting.AmpTestPercentageStart)) > pp.Setting.AmpTestTriggerValue))
                    {
                        distance = j - i;
                        jumpFound = true;
                        break;
                    }
                }
                if (jumpFound == false)
                    distance = pp.Setting.AmpTestFirstHitLevelPropMax - i;

                result.Add(distance);
            }

            // left ends as the largest entry, or stays 0 for an empty list.
            for (short i = 0; i < (short)result.Count(); i++)
            {
                if (result.ElementAt(i) >= left)
                    left = result.ElementAt(i);
            }

            return result;
        }

        // Calculate point on the right to the next distance
        private List<double> CalculateNearestDistanceRight(ProcessProgress pp, List<double> TofAvg, out double right)
        {
            List<double> result = new List<double>();

            double distance = 0;
            bool jumpFound = false;
            right = 0;

            // Mirrors the left search downward: for each level i from PropMax to PropMin, find the
            // first j at or below i whose mean is more than AmpTestTriggerValue below mean(i) and
            // record i - j, else the distance down to PropMin.
            for (int i = pp.Setting.AmpTestFirstHitLevelPropMax; i >= pp.Setting.AmpTestFirstHitLevelPropMin; i--)
            {
                jumpFound = false;

                for (int j = i; j >= pp.Setting.AmpTestFirstHitLevelPropMin; j--)
                {
                    if (((TofAvg.ElementAt(j - pp.Setting.AmpTestPercentageStart)) - (TofAvg.ElementAt(i - pp.Setting.AmpTestPercentageStart)) < -pp.Setting.AmpTestTriggerValue))
                    {
                        distance = i - j;
                        jumpFound = true;
                        break;
                    }
                }
                if (jumpFound == false)
                    distance = i - pp.Setting.AmpTestFirstHitLevelPropMin;

                result.Add(distance);
            }

            // Entries were added from PropMax down, so Reverse puts them in the left list's order,
            // index k for level PropMin + k.
            result.Reverse();
            for (short i = 0; i < (short)result.Count(); i++)
            {
                if (result.ElementAt(i) >= right)
                    right = result.ElementAt(i);
            }
            return result;
        }

        // Check optimal point value
        private bool CheckOptimalPoint(ProcessProgress pp, int optimalPoint, out string debugMessage, int Slot)
        {
            // A value that succeeded in CalculateOptimalPoint lies between PropMin + 1 and
            // PropMax, so these bounds mainly reject the 0 left by a failed calculation when
            // PropMin is above 0.
            debugMessage = string.Format("Optimal point check successful at {0}", Slot);

            // Check for Maximum
            if (optimalPoint > pp.Setting.AmpTestFirstHitLevelPropMax)
            {
                debugMessage = string.Format("Optimal point maximum check failed at {0}", Slot);
                return false;
            }

            // Check for Minimum
            else if (optimalPoint < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                debugMessage = string.Format("Optimal point minimum check failed at {0}", Slot);
                return false;
            }
            return true;
        }

        // Check distance settings
        private bool CheckDistance(ProcessProgress pp, double left, double right, out string debugMessage, int Slot)
        {
            // Returns true for any input; left and right reach only the message the caller logs.
            debugMessage = string.Format("Distance check successful at {0} Left {1} right {2}", Slot, left, right);
            return true;
        }

    }
}
