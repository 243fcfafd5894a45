/*
 * Runs an amplitude test on every enabled meter. Each meter gets one unstarted Task<bool> that
 * sets up the first-hit registers and sweeps the first-hit percentage from AmpTestPercentageStart
 * to AmpTestPercentageStop. At each level it records time-of-flight values and keeps one mean per
 * path. After the sweep, CalculateOptimalPoint combines the distance lists from the left and right
 * scans into one chosen level per path; CheckOptimalPoint and CheckDistance bound-check the
 * results, and the chosen levels are written back to the per-path percentage registers. RecordData
 * clears the meter's listOfTotalTimeOfFlightSPerPath and then waits; it never adds values itself,
 * but logAmpTest is set during that wait. The caller must start the returned tasks and read their
 * bool results; after a failed step each task can return early through CheckAbort.
 */
using CordonelPreadjustmentUi.Processes.Itinerary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using Jaltelio.Common.Metrology.Measurements;
using System.Threading;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using MeasurementCategories;
using CordonelPreadjustmentUi.Helper.Extensions;
using CordonelPreadjustmentUi.Helper;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class AmplitudeTestProcess : BaseProcess
    {
        /// <summary>
        /// Passes every argument to BaseProcess unchanged.
        /// </summary>
        public AmplitudeTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        /// <summary>
        /// Builds the per-meter tasks against CurrentProcessProgress; they are created but not
        /// started, so nothing runs until the caller starts them.
        /// </summary>
        public override List<Task> StartWork()
        {
            return doWorkProcess(CurrentProcessProgress);
        }
        
        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // Only meters enabled at this moment get a task; with no enabled meter the returned
            // list is empty.
            List<MeterStateControl> enabledMeters = MeterStateCtls.Where(e => e.IsEnabled).ToList();

            List<Task> processTasks = new List<Task>();

            foreach (MeterStateControl meterctl in enabledMeters)
            {
                // Built with new Task<bool> rather than Task.Run, so it stays unstarted. The body
                // blocks on Thread.Sleep and synchronous register writes, so a started task holds
                // its thread for the whole sweep.
                processTasks.Add(new Task<bool>(() =>
                {
                    pp.DebugMessage("Performing " + ProcessName + " procedure", null, "CC", "");
                    // Receives the out text of CheckOptimalPoint and CheckDistance so each path's
                    // check result can be logged.
                    string debugMessage = string.Empty;
                    MultiPathDataLogContainer<double> distanceLeft = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    MultiPathDataLogContainer<int> optimalPoint = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
                    // Holds one entry per swept level for each path; index k of a path's list is
                    // the mean at level AmpTestPercentageStart + k, and the distance methods rely
                    // on that mapping.
                    MultiPathDataLogContainer<List<double>> TofMean = new MultiPathDataLogContainer<List<double>>(pp.Setting.NumberOfPaths);
                    MultiPathDataLogContainer<double> distanceRight;
                    MultiPathDataLogContainer<bool> failed;
                    // Gives the per-path lists a starting value so the Get, copy, Add, Update
                    // steps in the sweep have a list to append to.
                    TofMean.Update(null, new List<double>());

                    // start data log
                    if (pp.Setting.AmpTestGenerateLogfiles)
                    {
                        // Get current date-time
                        string fileDateAndTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        // Header line for the meter's data log, with slot, PCB id, a
                        // yyyyMMdd_HHmmss timestamp and the operator's user name; logAmpTest is
                        // set here and again in every RecordData call.
                        string activationString = string.Format("Genesis ZeroFlowOffsetCalibration {0}; PCB ID = {1}; Date = {2}; Operator = {3}\n", meterctl.Meter.Slot, meterctl.Meter.PcbId, fileDateAndTime, Environment.UserName);
                        meterctl.Meter.DataLog(activationString);
                        meterctl.Meter.logAmpTest = true;
                        pp.DebugMessage(" Start logging", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    bool Ok = false;
                    // Sets the first-hit update period to 1 for the sweep; it goes back to 10 once
                    // the optimal levels are written. A failed write can end the task through
                    // CheckAbort.
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "First hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 1, true);
                    if (CheckAbort(Ok, meterctl)) return Ok;

                    // TriggerIdle also forces FirstHitCal to update; this happens on any enable and any change to firsthitshift
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    // The Idle, shift 4, Active writes are spaced by 150 ms sleeps. Each result
                    // overwrites Ok, so only the TriggerActive result reaches the CheckAbort at
                    // the start of the first sweep iteration.
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4, true);
                    Thread.Sleep(150);
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);

                    Thread.Sleep(150);

                    // loop time of flights sweeping first hit level percentage
                    pp.DebugMessage("Start first hit level percentage sweep ", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    // The sweep is inclusive: start 10 and stop 40 run 31 levels, giving each path
                    // 31 means. If start exceeds stop, the body never runs and every path's mean
                    // list stays empty.
                    for (int i = pp.Setting.AmpTestPercentageStart; i <= pp.Setting.AmpTestPercentageStop; i++)
                    {
                        if (CheckAbort(Ok, meterctl)) return Ok;

                        // Shows progress as the current level over the stop level, e.g. 12/40.
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + i.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture);

                        Ok = false;
                        // FirstHitPercent1 is always written; FirstHitPercent2 and
                        // FirstHitPercent3 follow only for two or more and three or more paths, so
                        // any further path has no register of its own here.
                        Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent1, i, true);
                        if (CheckAbort(Ok, meterctl)) return Ok;

                        if (pp.Setting.NumberOfPaths > 1)
                        {
                            Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent2, i, true);
                            if (CheckAbort(Ok, meterctl)) return Ok;
                        }

                        if (pp.Setting.NumberOfPaths > 2)
                        {
                            Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent3, i, true);
                            if (CheckAbort(Ok, meterctl)) return Ok;
                        }

                        // Five 200 ms sleeps give about one second for the meter to settle at the
                        // new level before recording.
                        for (int passedTime = 0; passedTime < 5; passedTime++)
                        {
                            Thread.Sleep(200);
                        }
                        
                        // RecordData clears every path's list before waiting, so the values
                        // averaged below belong to level i only.
                        Ok = RecordData(pp, meterctl, Ok, i);
                        bool redoMeasurement = false;

                        // After one recording, any path with an empty list triggers a single
                        // repeat. The repeat clears and re-records all paths, not just the empty
                        // one, and no further retry follows if a path is still empty.
                        for (ushort path = 0; path < meterctl.Meter.listOfTotalTimeOfFlightSPerPath.GetPathCount(); path++)
                        {
                             if(!meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(path).Any())
                            {
                                pp.StatusLabel = string.Format("No Data for Path {0}. Start one recollect", path);
                                redoMeasurement = true;
                            }
                        }

                        if (redoMeasurement)
                        {
                            Ok = RecordData(pp, meterctl, Ok, i);
                        }
                        // The trailing "; 0s" shows RecordData's countdown as done.
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture)
                       + " " + i.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; 0s";

                        // Tofs are appended per path to the main project. Calculate mean and fill list of mean values per path.
                        if (CheckAbort(Ok, meterctl)) return Ok;
                        // Averages this path's recorded values with the Mean helper extension and
                        // appends the result to the path's list in TofMean.
                        for (ushort path = 0; path < meterctl.Meter.listOfTotalTimeOfFlightSPerPath.GetPathCount(); path++)
                        {
                            double meanValue = meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(path).ToList().Mean();

                            pp.DebugMessage(string.Format("Calculate mean value {0} at {1}; PATH{2}", meanValue, meterctl.Meter.Slot, (path + 1).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // A zero mean is logged and stored, and CheckAbort is called with
                            // false. If that call does not end the task, the zero is still logged
                            // and appended like any other mean.
                            if (meanValue == 0)
                            {
                                pp.DebugMessage(string.Format("Mean value is zero at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (path + 1).ToString(pp.Setting.Culture), Math.Round(meanValue, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                                meterctl.Meter.calibrationResult.AddAditonlaLog(string.Format("PATH {0}", path + 1) ?? "", Math.Round(meanValue, 4).ToString("000.0000", pp.Setting.Culture));
                                if (CheckAbort(false, meterctl)) return false;
                            }


                            pp.DebugMessage(string.Format("Mean value at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (path + 1).ToString(pp.Setting.Culture), Math.Round(meanValue, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // Stores the mean in the calibration result under a per-path key, with
                            // the level in the value, e.g. "at 25=012.3456".
                            meterctl.Meter.calibrationResult.AddAditonlaLog(string.Format("Amp. Test Mean value PATH {0}", path + 1), string.Format("at {0}={1}", i, Math.Round(meanValue, 4).ToString("000.0000", pp.Setting.Culture)));


                            // The stored list is copied with ToList, extended, and put back with
                            // Update.
                            List<double> list = TofMean.Get(path).ToList();
                            list.Add(meanValue);
                            TofMean.Update(path, list);
                        }
                    }
                    
                    //calculate distances and optimal points
                    distanceLeft = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    distanceRight = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    failed = new MultiPathDataLogContainer<bool>(pp.Setting.NumberOfPaths);
                    pp.DebugMessage("Start calculating optimal points", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);

                    //Calculate optimal points and distances seperately per path
                    for (ushort path = 0; path < TofMean.GetPathCount(); path++)
                    {
                        int optimalPointForPath = 0;
                        double distanceLeftForPath = 0.0;
                        double distanceRightForPath = 0.0;
                        // Returns true on failure, that is when no level inside the range has a
                        // distance above zero; left and right come back as the largest distance on
                        // each side.
                        bool failedForPath = CalculateOptimalPoint(pp, meterctl.Meter.Slot, TofMean.Get(path).ToList(), out distanceLeftForPath, out distanceRightForPath, out optimalPointForPath);
                        optimalPoint.Update(path, optimalPointForPath);
                        distanceLeft.Update(path, distanceLeftForPath);
                        distanceRight.Update(path, distanceRightForPath);
                        failed.Update(path, failedForPath);

                        if (!failedForPath)
                        {
                            meterctl.Meter.calibrationResult.AddAditonlaLog(string.Format("Amp. Test OptimalPoint PATH {0}", path + 1), optimalPoint.Get(path).ToString(pp.Setting.Culture));
                            pp.DebugMessage(string.Format("Optimal point calculation successful PATH{0}; Value = {1}", path + 1, optimalPoint.Get(path).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        }
                        else
                        {
                            meterctl.Meter.calibrationResult.AddAditonlaLog(string.Format("Amp. Test OptimalPoint PATH {0}", path + 1), "NaN");
                            pp.DebugMessage(string.Format("Optimal point calculation failed, PATH{0}", path + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // failedForPath is true here, so CheckAbort receives false.
                            if (CheckAbort(!failedForPath, meterctl)) return !failedForPath;
                        }
                    }

                    //check if all optimal points are within bounds
                    pp.DebugMessage("Start optimal point values check", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    // Every path is checked and logged before CheckAbort runs, so the log shows
                    // all paths; Ok ends false if any path is out of range.
                    Ok = true;
                    for (ushort path = 0; path < optimalPoint.GetPathCount(); path++)
                    {
                        if (!CheckOptimalPoint(pp, optimalPoint.Get(path), out debugMessage, meterctl.Meter.Slot)) Ok = false;
                        pp.DebugMessage(string.Format("{0}, PATH{1}", debugMessage, path + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    if (CheckAbort(Ok, meterctl)) return Ok;

                    //check if all distances are within bounds
                    Ok = true;
                    // The distance check follows the same pattern: each path's largest left and
                    // right distances are compared with the bound in CheckDistance.
                    for (ushort path = 0; path < distanceLeft.GetPathCount(); path++)
                    {
                        if (!CheckDistance(pp, distanceLeft.Get(path), distanceRight.Get(path), out debugMessage, meterctl.Meter.Slot)) Ok = false;
                        pp.DebugMessage(string.Format("{0}, PATH{1}", debugMessage, path + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }

                    if (CheckAbort(Ok, meterctl)) return Ok;

                   

                    //write optimal points to register per path
                    pp.DebugMessage("Start writing to percentage registers", meterctl.Meter.Slot, "CC", meterctl.Meter.PcbId);
                    // Writes each path's chosen level to its own percentage register, mapped as in
                    // the sweep; paths beyond the third fall back to FirstHitPercent1.
                    for (ushort path = 0; path < optimalPoint.GetPathCount(); path++)
                    {
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture) ?? "";
                        Ok = false;

                        string FirstHitPercentage = string.Empty;
                        switch (path)
                        {
                            case 0:
                                FirstHitPercentage = Register.Genesisflow.FirstHitPercent1;
                                break;
                            case 1:
                                FirstHitPercentage = Register.Genesisflow.FirstHitPercent2;
                                break;
                            case 2:
                                FirstHitPercentage = Register.Genesisflow.FirstHitPercent3;
                                break;
                            default:
                                FirstHitPercentage = Register.Genesisflow.FirstHitPercent1;
                                break;
                        }
                        
                        // The value written is a level, not a list index, because
                        // CalculateOptimalPoint already added PropMin.
                        Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "Percentage", FirstHitPercentage, optimalPoint.Get(path), true);

                        if (CheckAbort(Ok, meterctl)) return Ok;
                    }

                 
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;

                    // Wait until first datagram with new percentage values is send
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "first hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 10, true);
                    if (CheckAbort(Ok, meterctl)) return Ok;
                    // Five 300 ms sleeps give about 1.5 s for that datagram.
                    for (int passedTime = 0; passedTime < 5; passedTime++)
                    {
                        System.Threading.Thread.Sleep(300);
                    }

                    // TriggerIdle also forces FirstHitCal to update; this happens on any enable and any change to firsthitshift
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    // Repeats the Idle, shift 4, Active sequence from the setup with the new
                    // percentages in place; as there, only the TriggerActive result is checked.
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4, true);
                    Thread.Sleep(150);
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<Int32>(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);

                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) return Ok;
                    // Reaching this point means every checked step passed, so Ok is the result of
                    // the last TriggerActive write.
                    return Ok;
                }));
            }
            return processTasks;
        }

        /// <summary>
        ///     Record data for measurement time
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="meterctl"></param>
        /// <param name="Ok"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        private bool RecordData(ProcessProgress pp, MeterStateControl meterctl, bool Ok, int i)
        {
            // Clears every path's list so only values that arrive during this call count;
            // logAmpTest is set even when AmpTestGenerateLogfiles was false at task start.
            meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());
            meterctl.Meter.logAmpTest = true;
            pp.DebugMessage("Start collecting data", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
            
            MultiPathDataLogContainer<int> intervalCounter = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);

            // Only iterations where passedTime is a multiple of AmpTestActivityCheckInverval
            // sleep, so the wait is about ceil(RecordingTime / interval) seconds. Example: time 10
            // and interval 2 check at 0, 2, 4, 6 and 8, giving five 1 s sleeps while the label
            // counts 10, 8, 6, 4, 2 s. An interval of 0 makes the modulo throw
            // DivideByZeroException.
            for (int passedTime = 0; passedTime < pp.Setting.AmpTestTofRecordingTime; passedTime++)
            {
                if (object.Equals(passedTime % pp.Setting.AmpTestActivityCheckInverval, 0))
                {
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " "
                        + i.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; " + (pp.Setting.AmpTestTofRecordingTime - passedTime).ToString(pp.Setting.Culture) + "s";

                    System.Threading.Thread.Sleep(1000);

                    // if no raw data is available anymore a failure is indicated (because there was raw data before)
                    Ok = ActivityCheck(pp, meterctl.Meter.listOfTotalTimeOfFlightSPerPath, pp.Setting.AmpTestTofRecordingTime);
                    if (!Ok) { pp.DebugMessage("Activity check failed", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId); }
                }
            }

            return Ok;
        }

        /// <summary>
        ///     find optimal point
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="Slot"></param>
        /// <param name="TofAvg"></param>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <param name="xAtOptimalPoint"></param>
        /// <returns>false if there is a distance greater than 0</returns>
        private bool CalculateOptimalPoint(ProcessProgress pp, int Slot, List<double> TofAvg, out double left, out double right, out int xAtOptimalPoint)
        {
            List<double> distanceLeft = new List<double>();
            List<double> distanceRight = new List<double>();
            List<double> distanceAll = new List<double>();
            xAtOptimalPoint = 0;
            bool failed = true;

            // Both lists hold one entry per level from PropMin to PropMax, indexed by level minus
            // PropMin; the right list is reversed before it returns to make that true.
            distanceLeft = CalculateNearestDistanceLeft(pp, TofAvg, out left);
            distanceRight = CalculateNearestDistanceRight(pp, TofAvg, out right);

            // find smaller distance
            for (ushort i = 0; i < distanceLeft.Count(); i++)
            {
                // distanceAll keeps, per level, the smaller of the two distances to a trigger
                // crossing on either side. Each entry also costs a 10 ms sleep.
                double valueOfDistL = distanceLeft.ElementAt(i);
                double valueOfDistR = distanceRight.ElementAt(i);
                Thread.Sleep(10);
                distanceAll.Add(Math.Min(valueOfDistL, valueOfDistR));
            }

            double nextBiggerValue = 0; // include all except 0
                // only other values are possible because it does not matter if 
                // your selected point is getting closer to the end point

            for (Int16 i = 0; i < distanceAll.Count(); i++)
            {
                // Entry 0 is always skipped. The upper skip compares with TofAvg.Count - 1, which
                // is the last entry of distanceAll only when PropMin..PropMax spans the whole
                // sweep.
                if (!object.Equals(i, 0) && !object.Equals(i, (Int16)(TofAvg.Count() - 1)))
                {
                    // The strict > keeps the first level among ties, and since nextBiggerValue
                    // starts at 0, all-zero distances leave failed true and xAtOptimalPoint 0.
                    // Example: distanceAll [0,1,1,1,0] over levels 20 to 24 picks index 1, level
                    // 21.
                    if (distanceAll.ElementAt(i) > nextBiggerValue)
                    {
                        nextBiggerValue = distanceAll.ElementAt(i);
                        // Converts the list index back to a level by adding PropMin, the level of
                        // entry 0, so the written value is a percentage, not an index.
                        xAtOptimalPoint = i + pp.Setting.AmpTestFirstHitLevelPropMin;
                        failed = false;
                    }
                }
            }

            return failed;
        }

        /// <summary>
        ///     Calculates the nearest distance to left part of values
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="TofAvg">Time of flights</param>
        /// <param name="left">returning maximum</param>
        /// <returns></returns>
        private List<double> CalculateNearestDistanceLeft(ProcessProgress pp, List<double> TofAvg, out double left)
        {
            // left side
            List<double> distLeftFirstMin = new List<double>();
            double distLeftFirstCurrent = 0;
            bool distLeftFirstContinue = false;
            left = 0.0;

            // For each level i in PropMin..PropMax, scans upward for the first level j whose mean
            // exceeds the mean at i by more than AmpTestTriggerValue. The distance is j - i, or
            // PropMax - i when none is found. Since j starts at i, the zero difference at j == i
            // never counts for a positive trigger.
            for (int i = pp.Setting.AmpTestFirstHitLevelPropMin; i <= pp.Setting.AmpTestFirstHitLevelPropMax; i++)
            {
                distLeftFirstContinue = false;

                for (int j = i; j <= pp.Setting.AmpTestFirstHitLevelPropMax; j++)
                {
                    // Index j - PercentageStart finds level j in TofAvg, which is filled from
                    // AmpTestPercentageStart; PropMin..PropMax must lie inside the sweep or
                    // ElementAt throws.
                    if (TofAvg.ElementAt(j - pp.Setting.AmpTestPercentageStart) - TofAvg.ElementAt(i - pp.Setting.AmpTestPercentageStart) > pp.Setting.AmpTestTriggerValue)
                    {
                        // Example with levels 20 to 24, start 20, trigger 0.5 and means [10, 10.1,
                        // 10.2, 11, 11.1]: levels 20, 21 and 22 first cross at 23, giving 3, 2 and
                        // 1. Level 23 finds nothing and gets 24 - 23 = 1, and level 24 gets 0, so
                        // the list is [3,2,1,1,0].
                        distLeftFirstCurrent = j - i;
                        distLeftFirstContinue = true;
                        break;
                    }
                }

                if (!distLeftFirstContinue) distLeftFirstCurrent = pp.Setting.AmpTestFirstHitLevelPropMax - i;

                distLeftFirstMin.Add(distLeftFirstCurrent);
            }

            // left becomes the largest entry, 3 in the example; an empty range leaves it at 0.
            for (Int16 i = 0; i < (Int16)distLeftFirstMin.Count(); i++)
            {
                if (distLeftFirstMin.ElementAt(i) >= left)
                {
                    left = distLeftFirstMin.ElementAt(i);
                }
            }

            return distLeftFirstMin;
        }

        /// <summary>
        ///     Calculates the nearest distance to right part of values
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="TofAvg">Time of flights</param>
        /// <param name="right">returning maximum</param>
        /// <returns></returns>
        private List<double> CalculateNearestDistanceRight(ProcessProgress pp, List<double> TofAvg, out double right)
        {
            // right side
            List<double> distRightFirstMin = new List<double>();
            double distRightFirstCurrent = 0;
            bool distRightFirstContinue = false;
            right = 0.0;

            // Mirrors the left scan downward. For each level i from PropMax to PropMin, the first
            // lower level j whose mean is below the mean at i by more than the trigger gives i -
            // j; with no such level the distance is i - PropMin.
            for (int i = pp.Setting.AmpTestFirstHitLevelPropMax; i >= pp.Setting.AmpTestFirstHitLevelPropMin; i--)
            {
                distRightFirstContinue = false;

                for (int j = i; j >= pp.Setting.AmpTestFirstHitLevelPropMin; j--)
                {
                    if (TofAvg.ElementAt(j - pp.Setting.AmpTestPercentageStart) - TofAvg.ElementAt(i - pp.Setting.AmpTestPercentageStart) < -1 * pp.Setting.AmpTestTriggerValue)
                    {
                        // Same example: level 24 crosses at 22 (10.2 - 11.1 = -0.9), giving 2;
                        // level 23 crosses at 22, giving 1; level 22 finds no drop and gets 2;
                        // level 21 gets 1; level 20 gets 0.
                        distRightFirstCurrent = i - j;
                        distRightFirstContinue = true;
                        break;
                    }
                }
                if (!distRightFirstContinue) distRightFirstCurrent = i - pp.Setting.AmpTestFirstHitLevelPropMin;

                distRightFirstMin.Add(distRightFirstCurrent);

            }
            // Entries were added from PropMax down, so reversing aligns them by level with the
            // left list: [0,1,2,1,2] in the example, whose per-level minimum with [3,2,1,1,0] is
            // [0,1,1,1,0].
            distRightFirstMin.Reverse();

            for (Int16 i = 0; i < (Int16)distRightFirstMin.Count(); i++)
            {
                // right becomes the largest entry, 2 in the example.
                if (distRightFirstMin.ElementAt(i) >= right)
                {
                    right = distRightFirstMin.ElementAt(i);
                }
            }

            return distRightFirstMin;
        }

        /// <summary>
        ///     check optimal point is within set bounds
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="optimalPoint"></param>
        /// <param name="debugMessage"></param>
        /// <param name="Slot"></param>
        /// <returns>false if optimal point is out of bounds -> not successful</returns>
        private bool CheckOptimalPoint(ProcessProgress pp, int optimalPoint, out string debugMessage, int Slot)
        {
            // The return is true when the level lies inside the range; the local named failed
            // holds that pass flag and is set false when either bound fails.
            bool failed = true;
            debugMessage = string.Format("Optimal point check successful at {0}", Slot);

            // The chosen level must lie inside [PropMin, PropMax].
            if (optimalPoint > pp.Setting.AmpTestFirstHitLevelPropMax)
            {

                debugMessage = string.Format("Optimal point maximum check failed at {0}", Slot);
                failed = false;
                return failed;
            }
            else if (optimalPoint < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                debugMessage = string.Format("Optimal point minimum check failed at {0}", Slot);
                failed = false;
                return failed;
            }
            else return failed;
        }

        /// <summary>
        ///     check distance is within set bounds
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <param name="debugMessage"></param>
        /// <param name="Slot"></param>
        /// <returns>false if distance is out of bounds -> not successful</returns>
        private bool CheckDistance(ProcessProgress pp, double left, double right, out string debugMessage, int Slot)
        {
            // Passes when both the largest left and the largest right distance, in levels, are at
            // least AmpTestFirstHitLevelPropMin. Example: with PropMin 5, left 8 and right 4 fail
            // on the right side. Both failures use the same message, so the log does not say which
            // side failed.
            bool failed = true;
            debugMessage = string.Format("Distance check successful at {0}", Slot);
            if (left < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                failed = false;
                debugMessage = string.Format("Distance check failed at {0}", Slot);
                return failed;
            }
            else if (right < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                failed = false;
                debugMessage = string.Format("Distance check failed at {0}", Slot);
                return failed;
            }
            else return failed;
        }
    }
}
