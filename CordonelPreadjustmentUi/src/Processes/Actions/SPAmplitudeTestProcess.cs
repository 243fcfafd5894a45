/*
 * Runs a first-hit level amplitude sweep on every enabled meter and writes the chosen level back
 * to the meter. StartWork builds one unstarted Task<bool> per enabled MeterStateControl. Each task
 * sets the trigger registers, steps FirstHitPercent3 from AmpTestPercentageStart to
 * AmpTestPercentageStop, records time-of-flight data with RecordData at every step and keeps one
 * mean of path index 2 per step. CalculateOptimalPoint turns those means into a level, using
 * CalculateNearestDistanceLeft and CalculateNearestDistanceRight to measure how far each level
 * lies from a jump larger than AmpTestTriggerValue on either side. CheckOptimalPoint and
 * CheckDistance gate that level before it goes to FirstHitPercent2, and every stage passes its
 * result through CheckAbort.
 */
using CordonelPreadjustmentUi.Helper.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CordonelPreadjustmentUi.Processes.Itinerary;
using CordonelPreadjustmentUi.Helper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using CordonelPreadjustmentUi;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    /// <summary>
    /// Holds no fields of its own; MeterStateCtls, WriteRegisterSafe, CheckAbort and ActivityCheck
    /// come from its base class, and all tuning values are read from pp.Setting.
    /// </summary>
    public class SPAmplitudeTestProcess : BaseProcess
    {
        /// <summary>
        /// Passes every argument to BaseProcess unchanged.
        /// </summary>
        public SPAmplitudeTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        public override List<Task> StartWork()
        {
            // The tasks are created but not started, so the caller must start and await them; the
            // single CurrentProcessProgress is shared by all meters' tasks.
            return doWorkProcess(CurrentProcessProgress);
        }

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // get enabled meters
            var connectedMeterCtls = MeterStateCtls.Where(e => e.IsEnabled).ToList();
            // The list order follows the enabled meters, and a meter enabled after this filter
            // runs gets no task.
            var allJobsListTasks = new List<Task>();
            //----------------------------------------

            foreach (MeterStateControl meterctl in connectedMeterCtls)
            {
                // Each task builds its own containers, so meters never share sweep results, but
                // all of them write the same pp.StatusLabel, which shows whichever meter updated
                // it last.
                allJobsListTasks.Add(new Task<bool>(() =>
                {
                    pp.DebugMessage("Performing " + ProcessName + " procedure");
                    // create an empty status message (ok or nok) for the optimal point check and distance check
                    string debugMessage = "";

                    // create a new container for the first hit level percentage
                    MultiPathDataLogContainer<int> optimalPointPath = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
                    // Only index 0 receives values, one mean per sweep step in rising percentage
                    // order, so list index 0 belongs to AmpTestPercentageStart.
                    MultiPathDataLogContainer<List<double>> MeanMultipathList = new MultiPathDataLogContainer<List<double>>(pp.Setting.NumberOfPaths);
                    // Seeded with an empty list through a null Path, so Get(0) in the sweep has a
                    // list to copy and extend.
                    MeanMultipathList.Update(Path: null, new List<double>());
                    bool Ok = false;


                    // When enabled, the meter's data log gets a header with slot, PCB id, start
                    // time and the current user name before any register is changed.
                    if (pp.Setting.AmpTestGenerateLogfiles)
                    {
                        string RecordingStartTime = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        string logMessage = string.Format("Genesis ZeroFlowOffsetCalibration {0}; PCB ID = {1}; Date = {2}; Operator = {3}\n", meterctl.Meter.Slot, meterctl.Meter.PcbId, RecordingStartTime, Environment.UserName);
                        meterctl.Meter.DataLog(logMessage);
                        meterctl.Meter.logAmpTest = true;
                        pp.DebugMessage(" Start logging", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }
                    // set general parameters for First hit level percentage sweep
                    Ok = false;
                    //FirstHitUpdatePeriod
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "First hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 1);
                    // When CheckAbort reports true the task returns the value it was given; this
                    // pattern ends every stage below.
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    
                    //TriggerIdle WorkAround
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    // TriggerIdle, FirstHitShift and TriggerActive are written in this order with
                    // a 150 ms pause after each, and the same three writes repeat at the end after
                    // FirstHitPercent2 is set. The trailing false is passed only for the two
                    // trigger writes.
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    //FirstHitShift
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    //TriggerActive WorkAround
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);
                    Thread.Sleep(150);
                    // The sweep runs from AmpTestPercentageStart to AmpTestPercentageStop
                    // inclusive, one mean per step; for example, 20..40 gives 21 means. It must
                    // cover PropMin..PropMax for the optimal point search.
                    pp.DebugMessage("Start first hit level percentage sweep ", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    // perform a percentage sweep
                    for (int FirstHitLevelPercentage = pp.Setting.AmpTestPercentageStart; FirstHitLevelPercentage <= pp.Setting.AmpTestPercentageStop; FirstHitLevelPercentage++)
                    {
                        // On the first pass this checks the TriggerActive write above; on later
                        // passes Ok holds the previous step's last result.
                        if (CheckAbort(Ok, meterctl)) { return Ok; }
                        // Shows progress as current/stop, for example 25/40; the right side is the
                        // stop percentage, not a step count.
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + FirstHitLevelPercentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture);
                        Ok = false;
                        //---perform sweep step
                        Ok = WriteRegisterSafe<int>(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent3, FirstHitLevelPercentage);
                        if (CheckAbort(Ok, meterctl)) { return Ok; }
                        // Five 200 ms sleeps wait one second after the percentage write before
                        // recording starts.
                        for (int i = 0; i < 5; i++)
                        {
                            Thread.Sleep(200);
                        }
                        // Ok becomes the last activity check result, or stays the write result if
                        // no check ran.
                        Ok = RecordData(pp, meterctl, Ok, FirstHitLevelPercentage);

                        bool doRecollect = false;

                        // Only path index 2 is checked, because it is the only path the mean is
                        // taken from.
                        if (!meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(2).Any())
                        {
                            pp.StatusLabel = string.Format("No Data for Path {0}. Start one recollect", 2);
                            doRecollect = true;
                        }
                        if (doRecollect)
                        {
                            // One retry at most; RecordData clears the lists again, so this
                            // recording replaces the empty one instead of adding to it.
                            Ok = RecordData(pp, meterctl, Ok, FirstHitLevelPercentage);
                        }
                        // The trailing "; 0s" marks the recording time as used up for this step.
                        pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + FirstHitLevelPercentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; 0s";

                        //calc MeanValue
                        if (CheckAbort(Ok, meterctl)) { return Ok; }
                        // PathID is zero-based, so logs and results name it PATH3.
                        ushort PathID = 2;
                        double MeanVal = meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Get(PathID).ToList().Mean();
                        pp.DebugMessage(string.Format("Calculate mean value {0} at {1}; PATH{2}", MeanVal, meterctl.Meter.Slot, (PathID + 1).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        // An exact zero is logged and handed to CheckAbort as a failure; if the
                        // task goes on, the zero is still appended to the means.
                        if (MeanVal == 0)
                        {
                            // The "000.0000" format pads and rounds, so 12.34567 is logged as
                            // 012.3457.
                            pp.DebugMessage(string.Format(format: "Mean value is zero at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (PathID + 1).ToString(pp.Setting.Culture), Math.Round(MeanVal, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            meterctl.Meter.calibrationResult.AddAdditionalLog(($"PATH {PathID + 1}"), Math.Round(MeanVal, 4).ToString("000.0000", pp.Setting.Culture));

                            if (CheckAbort(false, meterctl)) { return false; }
                        }
                        pp.DebugMessage(string.Format("Mean value at {0}; PATH{1}; Value = {2}", meterctl.Meter.Slot, (PathID + 1).ToString(pp.Setting.Culture), Math.Round(MeanVal, 4).ToString("000.0000", pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        // Each step adds one result entry, for example key "Amp. Test Mean value
                        // PATH 3" with value "at 25=012.3457".
                        meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test Mean value PATH {PathID + 1}", $"at {FirstHitLevelPercentage}={Math.Round(MeanVal, 4).ToString("000.0000", pp.Setting.Culture)}");
                        // The list is copied, extended and stored back with Update instead of
                        // being changed through the Get result.
                        List<double> TmpMeanList = MeanMultipathList.Get(0).ToList();
                        TmpMeanList.Add(MeanVal);
                        MeanMultipathList.Update(0, TmpMeanList);

                    }// iterate forfirsthitlevelpercentage


                    // These keep, per path, the widest left and right distances and the failure
                    // flag from CalculateOptimalPoint for the checks below.
                    MultiPathDataLogContainer<double> left = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    MultiPathDataLogContainer<double> right = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
                    MultiPathDataLogContainer<bool> optimalPointNotFoundPath = new MultiPathDataLogContainer<bool>(pp.Setting.NumberOfPaths);


                    pp.DebugMessage("Start calculating optimal points", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    for (ushort PathID = 0; PathID < MeanMultipathList.GetPathCount(); PathID++)
                    {
                        // The outputs are stored even on failure, when xAtOptimalPoint is 0 and
                        // left and right are the widest distances found.
                        bool optimalPointNotFound = CalculateOptimalPoint(pp, meterctl.Meter.Slot, MeanMultipathList.Get(PathID).ToList(), out double leftTmp, out double rightTmp, out int xAtOptimalPoint);
                        optimalPointPath.Update(PathID, xAtOptimalPoint);
                        left.Update(PathID, leftTmp);
                        right.Update(PathID, rightTmp);
                        optimalPointNotFoundPath.Update(PathID, optimalPointNotFound);

                        // optimalPointNotFound being false means success (see CalculateOptimalPoint).
                        if (!optimalPointNotFound)
                        {
                            //Append to logfile
                            meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test OptimalPoint PATH {PathID + 1}", optimalPointPath.Get(PathID).ToString(pp.Setting.Culture));
                            pp.DebugMessage(String.Format("Optimal point calculation successful PATH{0}; Value = {1}", PathID + 1, optimalPointPath.Get(PathID).ToString(pp.Setting.Culture)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                        }
                        else
                        {
                            // A failed path is written to the results as NaN, and CheckAbort then
                            // receives false.
                            meterctl.Meter.calibrationResult.AddAdditionalLog($"Amp. Test OptimalPoint PATH {PathID + 1}", $"NaN");
                            pp.DebugMessage(String.Format("Optimal point calculation failed, PATH{0}", PathID + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                            // abort if optimal point calculation was unsuccessful
                            if (CheckAbort(!optimalPointNotFound, meterctl)) { return !optimalPointNotFound; }
                        }
                    }

                    pp.DebugMessage("Start optimal point values check", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    bool optimalPointSucess = true;
                    // Every path is checked and logged before the single CheckAbort after the
                    // loop, so the debug log shows each path's outcome even when one fails.
                    for (ushort PathID = 0; PathID < optimalPointPath.GetPathCount(); PathID++)
                    {
                        //check validity range of optimal point
                        if (CheckOptimalPoint(pp, optimalPointPath.Get(PathID), out debugMessage,meterctl.Meter.Slot) == false)
                        {
                            optimalPointSucess = false;
                        }
                        pp.DebugMessage(String.Format("{0}, PATH{1}", debugMessage, PathID + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }
                    if (CheckAbort(optimalPointSucess, meterctl))
                    {
                        return optimalPointSucess;
                    }

                    // The distance stage uses the same pattern: all paths are checked and logged
                    // first, then one CheckAbort decides.
                    bool distanceSucess = true;
                    //check left distance
                    for (ushort PathID = 0; PathID < left.GetPathCount(); PathID++)
                    {
                        //check validity range of optimal point
                        if (CheckDistance(pp, left.Get(PathID), right.Get(PathID), out debugMessage, meterctl.Meter.Slot) == false)
                        {
                            distanceSucess = false;
                        }
                        pp.DebugMessage(String.Format("{0}, PATH{1}", debugMessage, PathID + 1), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                    }
                    if (CheckAbort(distanceSucess, meterctl))
                    {
                        return distanceSucess;
                    }

                    // write optimal point to register   
                    pp.DebugMessage("Start writing to percentage registers", meterctl.Meter.Slot, "CC", meterctl.Meter.PcbId);
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    // Only path 0's optimal point is written, and it goes to FirstHitPercent2,
                    // while the sweep itself used FirstHitPercent3.
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "Percentage", Register.Genesisflow.FirstHitPercent2, optimalPointPath.Get(0));
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    //FirstHitUpdatePeriod
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    // The update period goes from 1 during the sweep to 10, and the task then
                    // waits 1.5 s in five 300 ms sleeps.
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "first hit update period", Register.Genesisflow.FirstHitUpdatePeriod, 10);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    for (int i = 0; i < 5; i++) { Thread.Sleep(300); }
                    //TriggerIdle WorkAround

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "WorkAround TriggerIdle", Register.Genesisflow.TriggerIdle, 1, false);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    //FirstHitShift
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "first hit shift", Register.Genesisflow.FirstHitShift, 4);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    //TriggerActive WorkAround

                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture);
                    Ok = false;
                    Ok = WriteRegisterSafe<int>(meterctl.Meter, "WorkAround TriggerActive", Register.Genesisflow.TriggerActive, 1, false);
                    Thread.Sleep(150);
                    if (CheckAbort(Ok, meterctl)) { return Ok; }
                    // Reaching this line, the task's result is the outcome of the final
                    // TriggerActive write.
                    return Ok;
                }));
            }
            return allJobsListTasks;
        }

        /// <summary>
        /// Records one sweep step: clears the per-path time-of-flight lists, sets logAmpTest, then
        /// steps through AmpTestTofRecordingTime iterations and runs ActivityCheck at every
        /// multiple of AmpTestActivityCheckInverval. A failed check is logged but the loop goes on,
        /// and the last check result wins. With a recording time of zero or less, the incoming Ok
        /// is returned unchanged.
        /// </summary>
        private bool RecordData(ProcessProgress pp, MeterStateControl meterctl, bool Ok, int FirstHitLevelPercentage)
        {
            // Clearing first means the mean taken after this call covers no values from the
            // previous step.
            meterctl.Meter.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());

            meterctl.Meter.logAmpTest = true;
            pp.DebugMessage("Start collecting data", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);

            for (int TofRecordSec = 0; TofRecordSec < pp.Setting.AmpTestTofRecordingTime; TofRecordSec++)
            {
                // object.Equals compares two boxed ints, so this is plain value equality, and an
                // interval of 0 makes the modulo throw DivideByZeroException. Only matching
                // iterations sleep: recording time 20 with interval 5 waits at 0, 5, 10 and 15,
                // four seconds in all, while interval 1 waits one second per iteration.
                if (object.Equals(TofRecordSec % pp.Setting.AmpTestActivityCheckInverval, 0))
                {
                    // The remaining time counts from the iteration index, so recording time 20 at
                    // index 5 shows "; 15s".
                    pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilPercentageSweepFinished(pp.Setting.Culture) + " " + FirstHitLevelPercentage.ToString(pp.Setting.Culture) + "/" + pp.Setting.AmpTestPercentageStop.ToString(pp.Setting.Culture) + "; " + (pp.Setting.AmpTestTofRecordingTime - TofRecordSec).ToString(pp.Setting.Culture) + "s";
                    Thread.Sleep(1000);

                    // ActivityCheck receives the whole per-path container and the full recording
                    // time, not the time elapsed so far.
                    Ok = ActivityCheck(pp, meterctl.Meter.listOfTotalTimeOfFlightSPerPath, pp.Setting.AmpTestTofRecordingTime);
                    if (!Ok)
                    { pp.DebugMessage("Activity check failed", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId); }
                }
            }
            return Ok;
        }

        /// <summary>
        /// For each level, the smaller of its left and right distances is its clearance from a
        /// jump, and the interior level with the largest clearance above zero becomes the optimal
        /// point. Ties keep the lower percentage because the comparison is strict.
        /// </summary>
        private bool CalculateOptimalPoint(ProcessProgress pp, int Slot, List<double> TofAvg, out double left, out double right, out int xAtOptimalPoint)
        {
            List<double> minDistances = new List<double>();
            // If no level qualifies, xAtOptimalPoint stays 0, which CheckOptimalPoint rejects
            // whenever AmpTestFirstHitLevelPropMin is above 0.
            xAtOptimalPoint = 0;
            // The result is inverted: true means no interior level beat zero and no optimal point
            // was found, false means one was found. The caller reads !optimalPointNotFound as success.
            bool notFound = true;
            left = 0.0;
            right = 0.0;

            // Both lists cover AmpTestFirstHitLevelPropMin..PropMax with index 0 at PropMin, so
            // they pair up element by element below. TofAvg index 0 is AmpTestPercentageStart.
            List<double> nearestDistancesLeft = CalculateNearestDistanceLeft(pp, TofAvg, out left);
            List<double> nearestDistancesRight = CalculateNearestDistanceRight(pp, TofAvg, out right);

            // compare both lists, and find the maximum of minimums
            for (ushort i = 0; i < nearestDistancesLeft.Count(); i++)
            {
                // nearestDistancesRight has the same length as nearestDistancesLeft, since both span PropMin..PropMax.
                double leftDistance = nearestDistancesLeft.ElementAt(i);
                double rightDistance = nearestDistancesRight.ElementAt(i);
                Thread.Sleep(10);
                // Example with PropMin 20, PropMax 24, start 20, trigger 1 and means
                // 10,10,10,12,12: left distances are 3,2,1,1,0, right distances are 0,1,2,1,2, so
                // the minimums are 0,1,1,1,0.
                minDistances.Add(Math.Min(leftDistance, rightDistance));
            }

            // go through the result, and find the maximumused values

            double highestMinDistance = 0.0;
            // In that example the levels 21 to 23 tie at 1, so 21 is chosen, with left 3 and right
            // 2.
            for (short levelIndex = 0; levelIndex < minDistances.Count(); levelIndex++)
            {
                // Index 0 and index TofAvg.Count()-1 are skipped; the second is the last entry of
                // minDistances only when the sweep starts at PropMin and ends at PropMax.
                if (!object.Equals(levelIndex, (short)0) && !object.Equals(levelIndex, (short)(TofAvg.Count() - 1)))
                {
                    if (minDistances.ElementAt(levelIndex) > highestMinDistance)
                    {
                        highestMinDistance = minDistances.ElementAt(levelIndex);
                        // Maps the index back to a percentage. For example, AmpTestFirstHitLevelPropMin
                        // 20 and index 5 give 25.
                        xAtOptimalPoint = levelIndex + pp.Setting.AmpTestFirstHitLevelPropMin;
                        notFound = false;
                    }
                }
            }
            return notFound;
        }

        /// <summary>
        /// For each level from PropMin to PropMax, counts the steps up to the first level whose
        /// mean exceeds this level's mean by more than AmpTestTriggerValue. TofAvg starts at
        /// AmpTestPercentageStart and must reach PropMax, or ElementAt throws.
        /// </summary>
        private List<double> CalculateNearestDistanceLeft(ProcessProgress pp, List<double> TofAvg, out double left)
        {
            List<double> returnList = new List<double>();
            double tmpDistanceSample = 0.0;
            bool match = false;
            left = 0.0;
            for (int sampleLevel = pp.Setting.AmpTestFirstHitLevelPropMin; sampleLevel <= pp.Setting.AmpTestFirstHitLevelPropMax; sampleLevel++)
            {
                match = false;
                // The scan starts at sampleLevel itself, whose difference is 0, so that entry
                // matches only when AmpTestTriggerValue is negative.
                for (int xSample = sampleLevel; xSample <= pp.Setting.AmpTestFirstHitLevelPropMax; xSample++)
                {
                    {
                        // Example with trigger 1: means 10 at level 20 and 12 at level 23 differ
                        // by 2, which exceeds 1, so level 20 gets distance 3.
                        if (TofAvg.ElementAt(xSample - pp.Setting.AmpTestPercentageStart) - TofAvg.ElementAt(sampleLevel - pp.Setting.AmpTestPercentageStart) > pp.Setting.AmpTestTriggerValue)
                        {
                            tmpDistanceSample = xSample - sampleLevel;
                            match = true;
                            break;
                        }
                    }
                } // end jump check to the right, increasing x
                if (!match)
                {
                    // With no jump the distance runs to PropMax, so for PropMax 24 and level 23 it
                    // is 1.
                    tmpDistanceSample = pp.Setting.AmpTestFirstHitLevelPropMax - sampleLevel; //Connect list end
                }
                returnList.Add(tmpDistanceSample);
            }  // end sample, decreasing left

            //find maximum in returnList
            for (short i = 0; i < (short)returnList.Count(); i++)
            {
                // left starts at 0, so it ends as the largest entry when all distances are
                // non-negative.
                if (returnList.ElementAt(i) >= left) { left = returnList.ElementAt(i); }
            }
            return returnList;
        }

        /// <summary>
        /// Mirrors the left scan: for each level from PropMax down to PropMin it counts steps down
        /// to the first level whose mean is lower by more than AmpTestTriggerValue, or to PropMin
        /// if there is none, and right becomes the largest count. TofAvg must reach from
        /// AmpTestPercentageStart up to PropMax, or ElementAt throws.
        /// </summary>
        private List<double> CalculateNearestDistanceRight(ProcessProgress pp, List<double> TofAvg, out double right)
        {
            List<double> returnList = new List<double>();
            double tmpDistanceSample = 0.0;
            bool match = false;
            right = 0.0;
            for (int sampleLevel = pp.Setting.AmpTestFirstHitLevelPropMax; sampleLevel >= pp.Setting.AmpTestFirstHitLevelPropMin; sampleLevel--)
            {
                match = false;
                for (int xSample = sampleLevel; xSample >= pp.Setting.AmpTestFirstHitLevelPropMin; xSample--)
                {
                    {
                        // Example with trigger 1: means 12 at level 24 and 10 at level 22 give 10
                        // - 12 = -2, which is below -1, so level 24 gets distance 2.
                        if (TofAvg.ElementAt(xSample - pp.Setting.AmpTestPercentageStart) - TofAvg.ElementAt(sampleLevel - pp.Setting.AmpTestPercentageStart) < -pp.Setting.AmpTestTriggerValue)
                        {
                            tmpDistanceSample = sampleLevel - xSample;
                            match = true;
                            break;
                        }
                    }
                } // end jump check to the left, decreasing x
                if (!match)
                {
                    // With no jump the distance runs down to PropMin, so for PropMin 20 and level
                    // 22 it is 2.
                    tmpDistanceSample = sampleLevel - pp.Setting.AmpTestFirstHitLevelPropMin; //Connect list end
                }
                returnList.Add(tmpDistanceSample);
            }  // end sample, increasing left

            //find maximum in returnList

            returnList.Reverse();

            for (short i = 0; i < returnList.Count(); i++)
            {
                if (returnList.ElementAt(i) >= right) { right = returnList.ElementAt(i); }
            }

            return returnList;
        }

        /// <summary>
        /// Accepts levels from PropMin to PropMax inclusive; debugMessage always gets a value, so
        /// the caller can log it on success and on failure.
        /// </summary>
        private bool CheckOptimalPoint(ProcessProgress pp, int optimalPoint, out string debugMessage, int Slot)
        {
            debugMessage = $"Optimal point check successful at {Slot}";
            if (optimalPoint > pp.Setting.AmpTestFirstHitLevelPropMax)
            {
                debugMessage = $"Optimal point maximum check failed at {Slot}";
                return false;
            }
            if (optimalPoint < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                debugMessage = $"Optimal point minimum check failed at {Slot}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the widest left and right step counts from CalculateOptimalPoint with
        /// AmpTestFirstHitLevelPropMin, and both must reach at least that value. Both failures
        /// share one message. In the example with means 10,10,10,12,12 and PropMin 20, left 3 and
        /// right 2 both fall short.
        /// </summary>
        private bool CheckDistance(ProcessProgress pp, double left, double right, out string debugMessage, int Slot)
        {
            debugMessage = $"Distance check successful at {Slot}";
            if (left < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                debugMessage = $"Distance check failed at {Slot}";
                return false;
            }
            if (right < pp.Setting.AmpTestFirstHitLevelPropMin)
            {
                debugMessage = $"Distance check failed at {Slot}";
                return false;
            }
            return true;
        }
    }
}
