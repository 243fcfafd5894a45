/*
 * Runs a zero-flow offset test on every enabled meter and then writes the measured offset into
 * each meter's zero offset registers. StartWork hands back one unstarted task. When that task
 * starts, it counts down a settling time, clears each meter's record queue, starts one task per
 * meter and polls once a second until all of them finish. Each meter task collects calibration
 * records per path until every path has enough lines, averages the valid ones, and checks
 * bad-record counts, amplitudes and delta time of flight against the settings. It then re-logs in
 * and writes one fixed-point offset per path. The single ProcessProgress instance is shared by all
 * meter tasks for settings, status text and debug output, and CheckAbort is consulted after each
 * step that can change the result.
 */
namespace CordonelPreadjustmentUi.Processes.Actions
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using CordonelPreadjustmentUi.Helper;
    using CordonelPreadjustmentUi.Processes.Itinerary;
    using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
    using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
    using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

    #endregion

    /// <summary>
    /// Declares no fields of its own; the state it works on lives in the ProcessProgress passed to
    /// the tasks and in the meter controls they read.
    /// </summary>
    public class OffsetTestProcess : BaseProcess
    {
        /// <summary>
        /// Passes every argument unchanged to BaseProcess; expectedTimeS may be null.
        /// </summary>
        public OffsetTestProcess(
            string processName,
            PreAdjustmentControl.StatusPanelItems panelState,
            string performMessage,
            string failedMessage,
            int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        #region Override from BaseProcess

        /// <summary>
        /// Returns the task list without starting anything, so the caller must Start the task it
        /// contains; until then no settling, clearing or measuring happens.
        /// </summary>
        public override List<Task> StartWork()
        {
            // CurrentProcessProgress is read once here and captured by the lambdas, so the tasks
            // keep using this instance even if the property is later replaced.
            return doWorkProcess(this.CurrentProcessProgress);
        }

        #endregion

        /// <summary>
        /// Builds a one-element list holding an unstarted Task&lt;bool&gt; that performs the whole
        /// test; that outer task returns false only when the settling countdown is aborted and true
        /// otherwise, because each meter's outcome is handled inside its own task.
        /// </summary>
        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // do work code
            List<MeterStateControl> MetersToProcess =
                this.MeterStateCtls.Where(e => e.IsEnabled == true).ToList();

            // The enabled-meter list above is filtered when StartWork runs, not when the task
            // starts, so a meter enabled or disabled after that point is not picked up.
            List<Task> tasks = new List<Task>();
            // The outer task runs settling, then launches and waits for the meter tasks, blocking
            // its thread with Sleep the whole time.
            tasks.Add(
                new Task<bool>(
                    () =>
                        {
                            // wait seconds before do the measurement, only show time on info panel
                            for (int i = pp.Setting.OffsetTestSettlingTime; i >= 0; i--)
                            {
                                // The loop runs OffsetTestSettlingTime + 1 times, counting down to
                                // 0 inclusive, so a setting of 10 waits about 11 seconds and a
                                // negative setting skips it; when CheckAbort reports true, no
                                // record queue has been cleared yet and no meter task exists.
                                if (this.CheckAbort(true, null))
                                {
                                    return false;
                                }

                                // The remaining seconds are formatted with the configured culture
                                // and appended to the localized wait message.
                                pp.StatusLabel =
                                    PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(
                                        pp.Setting.Culture) + i.ToString(pp.Setting.Culture);
                                System.Threading.Thread.Sleep(1000);
                            }

                            // One task per enabled meter is collected here and started together
                            // later, so all meters measure in parallel.
                            List<Task<bool>> offsetTasks = new List<Task<bool>>();
                            // Each foreach iteration has its own meterstatectl variable, so every
                            // lambda below binds to its own meter; the queue is cleared when the
                            // task is created, after settling, so records from the settling time
                            // are dropped.
                            foreach (MeterStateControl meterstatectl in MetersToProcess)
                            {
                                // clear queue with old messages, etc.
                                meterstatectl.Meter.CurrentRecords.Clear();

                                // start offset test
                                offsetTasks.Add(
                                    new Task<bool>(
                                        () =>
                                            {
                                                // local variables contain true
                                                bool result = true;

                                                // Keeps the collection loop running; it is cleared
                                                // once every path is complete or the record queue
                                                // could not be copied twice in a row.
                                                bool receiveMessages = true;
                                                // Holds each path's line count from the previous
                                                // pass, which is used to detect paths that stopped
                                                // growing.
                                                MultiPathDataLogContainer<int> oldLinecounter =
                                                    new MultiPathDataLogContainer<int>(
                                                        pp.Setting.NumberOfPaths);
                                                // A single budget shared by all paths: every path
                                                // that gains at most one line in a pass takes one
                                                // off it. With three paths all stalled it runs out
                                                // after 100 passes of roughly 1.8 s each, about
                                                // three minutes; with one stalled path it takes 300
                                                // passes.
                                                int timeOut = 300;

                                                // Seeds the counters with -1 through a null path;
                                                // where a path holds -1, the first pass treats it as
                                                // stalled only when it has no lines yet, since the
                                                // test becomes lineCnt <= 0.
                                                oldLinecounter.Update(null, -1);

                                                // delay required because process commands immediately response
                                                // this produces wrong data
                                                System.Threading.Thread.Sleep(1800);

                                                // Each pass copies the queue, updates the status,
                                                // waits, checks growth per path and then the end
                                                // condition; the loop ends only when receiveMessages
                                                // is cleared or a CheckAbort call returns first.
                                                while (receiveMessages)
                                                {
                                                    // Starts empty so that a failed copy leaves zero
                                                    // records for the counts below instead of data from
                                                    // an earlier pass.
                                                    List<CalibrationRecord> psadckdata = new List<CalibrationRecord>();
                                                    try
                                                    {
                                                        // When copying throws, one more attempt is made at
                                                        // once before the pass is marked failed.
                                                        psadckdata =
                                                            meterstatectl.Meter.CurrentRecords.ToList();
                                                    }
                                                    catch (Exception)
                                                    {    
                                                        try
                                                        {
                                                            psadckdata =
                                                            meterstatectl.Meter.CurrentRecords.ToList();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            // Two failed copies in a row fail this meter and
                                                            // stop collection after this pass; the empty list
                                                            // still runs through the checks below.
                                                            result = false;
                                                            receiveMessages = false;
                                                        }
                                                    }

                                                    
                                                    // Shows records received against the target of
                                                    // OffsetTestNumberOfLines times NumberOfPaths; every
                                                    // meter task writes this same label, so it shows
                                                    // whichever meter updated last.
                                                    pp.StatusLabel =
                                                        string.Format(
                                                            "{0} {1}/{2}",
                                                            PreAdjustmentControl.PredefinedMessages
                                                                .ZeroflowOffsetAqqFinished(pp.Setting.Culture),
                                                            psadckdata.Count,
                                                            pp.Setting.OffsetTestNumberOfLines * pp.Setting.NumberOfPaths);

                                                    // Waits between the copy and the growth check; this
                                                    // wait sets how fast the timeout budget is used up.
                                                    System.Threading.Thread.Sleep(1800);

                                                    for (
                                                        ushort PathSum = 0;
                                                        PathSum < pp.Setting.NumberOfPaths;
                                                        PathSum++)
                                                    {
                                                        // Channels are numbered from 1 while path indexes
                                                        // start at 0, so path 0 counts the records on
                                                        // channel 1.
                                                        int lineCnt =
                                                            psadckdata.Count(
                                                                c => c.Channel == (PathSum + 1));
                                                        int oldLinCnt = oldLinecounter.Get(PathSum);

                                                        // A path counts as stalled when it grew by one line
                                                        // or less since the last pass: going from 40 to 41
                                                        // lines is stalled, going from 40 to 42 is not.
                                                        if (lineCnt <= (oldLinCnt + 1))
                                                        {
                                                            pp.DebugMessage(
                                                                string.Format(
                                                                    "Warn! Receive no new lines on path {0}",
                                                                    PathSum),
                                                                meterstatectl.Slot,
                                                                "DC",
                                                                meterstatectl.Meter.PcbId);
                                                            timeOut--;
                                                        }

                                                        // The count is stored even after a stall, so the
                                                        // next pass measures growth from this pass.
                                                        oldLinecounter.Update(PathSum, lineCnt);
                                                    }

                                                    // timeOut never goes back up, so once the budget is
                                                    // spent every later pass also sets result to false
                                                    // at this point.
                                                    if (timeOut <= 0)
                                                    {
                                                        pp.DebugMessage(
                                                            string.Format(
                                                                "Fatal timeout while collecting data. Please check LED singnal. Has {0} from {1}",
                                                                psadckdata.Count,
                                                                pp.Setting.OffsetTestNumberOfLines * 3),
                                                            meterstatectl.Slot,
                                                            "DC",
                                                            meterstatectl.Meter.PcbId);
                                                        result = false;
                                                    }

                                                    // Checked after the stall and timeout tests with the
                                                    // current result; if it reports true, the meter task
                                                    // ends with that result.
                                                    if (this.CheckAbort(result, meterstatectl))
                                                    {
                                                        return result;
                                                    }

                                                    // set end cindition to true
                                                    bool fullfiled = true;
                                                    // End check per path: a path fails the meter when
                                                    // its invalid records exceed 10% of
                                                    // OffsetTestNumberOfLines, for example more than 10
                                                    // against a 100-line target; a path is incomplete
                                                    // while it has fewer records than the target, valid
                                                    // or not.
                                                    for (
                                                        ushort Path = 0;
                                                        Path < pp.Setting.NumberOfPaths;
                                                        Path++)
                                                    {
                                                        List<CalibrationRecord> singlePath =
                                                            psadckdata.Where(c => c.Channel == (Path + 1)).ToList();

                                                        // if one path fullfiled with invalid values, meter are bad
                                                        // so abort it with a result to be failed. Also occur if there
                                                        // are to many bad packages in a list
                                                        if (singlePath.Count(v => !v.IsValid)
                                                            > (pp.Setting.OffsetTestNumberOfLines * 0.1))
                                                        {
                                                            pp.DebugMessage(
                                                                string.Format(
                                                                    " To many bad data Packages {0}; PATH {1}; Linecounter = {2}",
                                                                    meterstatectl.Meter.Slot,
                                                                    Path + 1,
                                                                    singlePath.Count),
                                                                null,
                                                                "DC",
                                                                "");
                                                            result = false;
                                                            fullfiled = false;
                                                            // The break skips the remaining paths, since one bad
                                                            // path already fails the meter.
                                                            break;
                                                        }

                                                        // Invalid records count toward the target, so a path
                                                        // can complete with some invalid lines inside the
                                                        // 10% allowance.
                                                        if (singlePath.Count
                                                            < pp.Setting.OffsetTestNumberOfLines)
                                                        {
                                                            fullfiled = false;
                                                        }
                                                    }

                                                    // end loop when all packages counted; to much bad
                                                    // packages leave result false for CheckAbort below
                                                    if (fullfiled == true)
                                                    {
                                                        // Set to true once every path is complete, even if a
                                                        // timeout set result to false earlier in this pass
                                                        // or in a previous one.
                                                        result = true;
                                                        receiveMessages = false;
                                                    }

                                                    // If CheckAbort does not report true here, the loop
                                                    // goes on, or ends if collection was already stopped
                                                    // by a failed copy.
                                                    if (this.CheckAbort(result, meterstatectl))
                                                    {
                                                        return result;
                                                    }
                                                }

                                                // filter data
                                                MultiPathDataLogContainer<List<CalibrationRecord>>
                                                    offsetGoodData =
                                                        new MultiPathDataLogContainer
                                                            <List<CalibrationRecord>>(
                                                            pp.Setting.NumberOfPaths);
                                                // The bad-record container holds each path's invalid
                                                // records for the bad-data limit check further down.
                                                MultiPathDataLogContainer<List<CalibrationRecord>> offsetBadData
                                                    = new MultiPathDataLogContainer
                                                        <List<CalibrationRecord>>(
                                                        pp.Setting.NumberOfPaths);

                                                // The queue is read again here instead of the last
                                                // copy, so records that arrived after the final pass
                                                // are included; each path copies the queue twice,
                                                // once for valid and once for invalid records.
                                                for (
                                                    ushort Path = 0;
                                                    Path < offsetGoodData.GetPathCount();
                                                    Path++)
                                                {
                                                    offsetGoodData.Update(
                                                        Path,
                                                        meterstatectl.Meter.CurrentRecords.ToList().Where(
                                                            c =>
                                                            (c.Channel == (Path + 1)) && (c.IsValid == true))
                                                            .ToList());

                                                    offsetBadData.Update(
                                                        Path,
                                                        meterstatectl.Meter.CurrentRecords.ToList().Where(
                                                            c =>
                                                            (c.Channel == (Path + 1)) && (c.IsValid == false))
                                                            .ToList());
                                                }

                                                pp.DebugMessage(
                                                    "Calculating mean values",
                                                    meterstatectl.Meter.Slot,
                                                    "APP",
                                                    meterstatectl.Meter.PcbId);

                                                // Per-path means of positive amplitude, negative
                                                // amplitude and delta time of flight in seconds;
                                                // they feed the checks, the calibration log and the
                                                // register write below.
                                                MultiPathDataLogContainer<double> avgOffsetAmplitudeUpV =
                                                    new MultiPathDataLogContainer
                                                        <double>(pp.Setting.NumberOfPaths);
                                                MultiPathDataLogContainer<double> avgOffsetAmplitudeDownV =
                                                    new MultiPathDataLogContainer
                                                        <double>(pp.Setting.NumberOfPaths);
                                                MultiPathDataLogContainer<double> avgOffsetDeltaTimeS =
                                                    new MultiPathDataLogContainer
                                                        <double>(pp.Setting.NumberOfPaths);

                                                // Each mean is the plain sum over the path's valid
                                                // records divided by their count; invalid records
                                                // take no part.
                                                for (
                                                    ushort Path = 0;
                                                    Path < offsetGoodData.GetPathCount();
                                                    Path++)
                                                {
                                                    // If a path has no valid records, Count is zero and
                                                    // the double division yields NaN. The zero test
                                                    // below catches that through the Count check.
                                                    double amplitudeMeanP =
                                                        offsetGoodData.Get(Path).Sum(ad => ad.AmplitudeUpV)
                                                        / offsetGoodData.Get(Path).Count;
                                                    double amplitudeMeanN =
                                                        offsetGoodData.Get(Path).Sum(ad => ad.AmplitudeDownV)
                                                        / offsetGoodData.Get(Path).Count;
                                                    // The delta time mean is in seconds, as its later
                                                    // scaling by 10^12 to picoseconds shows.
                                                    double deltaTimeOfFlightMean =
                                                        offsetGoodData.Get(Path).Sum(
                                                            ad => ad.DeltaTimeOfFlightS)
                                                        / offsetGoodData.Get(Path).Count;

                                                    // warn if somethink went wrong and mean values are zero because
                                                    // div/0!
                                                    if (((amplitudeMeanP == 0) || (amplitudeMeanN == 0))
                                                        || (deltaTimeOfFlightMean == 0) || offsetGoodData.Get(Path).Count == 0)
                                                    {
                                                        pp.DebugMessage(
                                                            string.Format(
                                                                "Mean value is zero at {0}; PATH{1}",
                                                                meterstatectl.Meter.Slot,
                                                                Path + 1),
                                                            meterstatectl.Meter.Slot,
                                                            "DC",
                                                            meterstatectl.Meter.PcbId);
                                                        result = false;
                                                    }

                                                    // Abort check per path: when CheckAbort reports true
                                                    // after a zero mean, later paths are never averaged;
                                                    // otherwise the zero or NaN mean is stored and the
                                                    // checks below still run.
                                                    if (this.CheckAbort(result, meterstatectl))
                                                    {
                                                        return result;
                                                    }

                                                    avgOffsetAmplitudeUpV.Update(Path, amplitudeMeanP);
                                                    avgOffsetAmplitudeDownV.Update(Path, amplitudeMeanN);
                                                    avgOffsetDeltaTimeS.Update(
                                                        Path,
                                                        deltaTimeOfFlightMean);
                                                }

                                                // Each flag covers all paths together: a failure on
                                                // any path clears it and nothing sets it back.
                                                bool checkpassedBadData = true;
                                                bool checkpassedAmplitude = true;
                                                bool checkpassedDeltaTime = true;

                                                for (
                                                    ushort i = 0;
                                                    i < offsetGoodData.GetPathCount();
                                                    i++)
                                                {
                                                    // Bad counts come from the queue as read after
                                                    // collection, so they can be higher than those seen
                                                    // during the loop.
                                                    pp.DebugMessage(
                                                        string.Format(
                                                            "Bad data at PATH{0}:{1}",
                                                            i + 1,
                                                            offsetBadData.Get(i).Count),
                                                        meterstatectl.Meter.Slot,
                                                        "DC",
                                                        meterstatectl.Meter.PcbId);

                                                    // The comparison is strictly greater than, so a
                                                    // count equal to OffsetTestBadDataLimit passes.
                                                    if (offsetBadData.Get(i).Count
                                                        > pp.Setting.OffsetTestBadDataLimit)
                                                    {
                                                        checkpassedBadData = false;
                                                        pp.DebugMessage(
                                                            "Bad datacheck failed!",
                                                            meterstatectl.Meter.Slot,
                                                            "DC",
                                                            meterstatectl.Meter.PcbId);
                                                    }

                                                    // Rounding to two places and then formatting with
                                                    // 000.00 pads to three integer digits, so 7.5 shows
                                                    // as 007.50; ToString without a provider uses the
                                                    // current thread culture, not Setting.Culture.
                                                    pp.DebugMessage(
                                                        string.Format(
                                                            "Average positive amplitude, PATH{0}:  {1}mV",
                                                            i + 1,
                                                            Math.Round(avgOffsetAmplitudeUpV.Get(i), 2)
                                                                .ToString("000.00")),
                                                        meterstatectl.Meter.Slot,
                                                        "DC",
                                                        meterstatectl.Meter.PcbId);

                                                    pp.DebugMessage(
                                                        string.Format(
                                                            "Average negative amplitude, PATH{0}:  {1}mV",
                                                            i + 1,
                                                            Math.Round(avgOffsetAmplitudeDownV.Get(i), 2)
                                                                .ToString("000.00")),
                                                        meterstatectl.Meter.Slot,
                                                        "DC",
                                                        meterstatectl.Meter.PcbId);

                                                    // These entries go to the meter's calibration
                                                    // result, separately from the debug output above.
                                                    meterstatectl.Meter.calibrationResult.AddAditonlaLog(
                                                        string.Format(
                                                            "Offset Average positive amplitude PATH {0}",
                                                            i + 1),
                                                        Math.Round(avgOffsetAmplitudeUpV.Get(i), 2)
                                                            .ToString("000.00") + "mV");
                                                    meterstatectl.Meter.calibrationResult.AddAditonlaLog(
                                                        string.Format(
                                                            "Offset Average negative amplitude PATH {0}",
                                                            i + 1),
                                                        Math.Round(avgOffsetAmplitudeDownV.Get(i), 2)
                                                            .ToString("000.00") + "mV");

                                                    // With the double negation removed, the check fails
                                                    // when either mean is above
                                                    // OffsetTestUpperVoltageLimitMV or below
                                                    // OffsetTestLowerVoltageLimitMV, so both must lie
                                                    // within the limits, ends included; for example,
                                                    // with limits 100 and 500, means of 250 and 90 fail
                                                    // on the negative amplitude.
                                                    if (
                                                        !(!(avgOffsetAmplitudeUpV.Get(i)
                                                           > pp.Setting.OffsetTestUpperVoltageLimitMV)
                                                          && !(avgOffsetAmplitudeUpV.Get(i)
                                                              < pp.Setting.OffsetTestLowerVoltageLimitMV)
                                                          && !(avgOffsetAmplitudeDownV.Get(i)
                                                              < pp.Setting.OffsetTestLowerVoltageLimitMV))
                                                        || (avgOffsetAmplitudeDownV.Get(i)
                                                            > pp.Setting.OffsetTestUpperVoltageLimitMV))
                                                    {
                                                        checkpassedAmplitude = false;
                                                        pp.DebugMessage(
                                                            "Amplitude check failed!",
                                                            meterstatectl.Meter.Slot,
                                                            "APP",
                                                            meterstatectl.Meter.PcbId);
                                                    }

                                                    // Logs the raw mean in seconds with default
                                                    // formatting next to the value multiplied by 10^12
                                                    // as picoseconds.
                                                    pp.DebugMessage(
                                                        string.Format(
                                                            "Average delta time of flight valuePATH{0}:  Raw{1} -> in picoseconds= {2}",
                                                            i + 1,
                                                            avgOffsetDeltaTimeS.Get(i),
                                                            Math.Round(
                                                                avgOffsetDeltaTimeS.Get(i) * Math.Pow(10, 12),
                                                                2).ToString("000.00")),
                                                        meterstatectl.Meter.Slot,
                                                        "APP",
                                                        meterstatectl.Meter.PcbId);

                                                    meterstatectl.Meter.calibrationResult.AddAditonlaLog(
                                                        string.Format(
                                                            "Offset Average delta time of flight value PATH {0} RAW ",
                                                            i + 1),
                                                        string.Format("{0}", avgOffsetDeltaTimeS.Get(i)));

                                                    meterstatectl.Meter.calibrationResult.AddAditonlaLog(
                                                        string.Format(
                                                            "Offset Average delta time of flight value PATH {0} picoseconds ",
                                                            i + 1),
                                                        (Math.Round(
                                                             avgOffsetDeltaTimeS.Get(i) * Math.Pow(10, 12),
                                                         2).ToString("000.00") ?? ""));

                                                    // The limit named in picoseconds is compared
                                                    // against the mean delta time scaled from
                                                    // seconds to picoseconds, as logged.
                                                    if (
                                                        avgOffsetDeltaTimeS.Get(i) * Math.Pow(10, 12)
                                                        > pp.Setting.OffsetTestOffsetLimitPS
                                                        || (avgOffsetDeltaTimeS.Get(i) * Math.Pow(10, 12)
                                                            < -pp.Setting.OffsetTestOffsetLimitPS))
                                                    {
                                                        // Reached when the mean lies outside plus or minus
                                                        // the limit; for example, 3e-11 s is 30 ps, which
                                                        // fails a limit of 25, and so does -30 ps because
                                                        // the bound is symmetric.
                                                        pp.DebugMessage(
                                                            "Delta time of flight check failed",
                                                            meterstatectl.Meter.Slot,
                                                            "APP",
                                                            meterstatectl.Meter.PcbId);
                                                        checkpassedDeltaTime = false;
                                                    }
                                                }

                                                // Any cleared flag leads here; the meter task ends
                                                // with false only when CheckAbort reports true,
                                                // otherwise it goes on to the re-login and the
                                                // register writes.
                                                if (
                                                    !((checkpassedBadData == true)
                                                      && (checkpassedAmplitude == true)
                                                      && (checkpassedDeltaTime == true)))
                                                {
                                                    pp.DebugMessage(
                                                        "Skip offset test at least one test is failed",
                                                        meterstatectl.Meter.Slot,
                                                        "APP",
                                                        meterstatectl.Meter.PcbId);

                                                    if (this.CheckAbort(false, meterstatectl))
                                                    {
                                                        return false;
                                                    }
                                                }

                                                // precondition: result = true level switching finished if
                                                // release level was not 100% so re-log in
                                                result = meterstatectl.Meter.ReLogin();

                                                // The re-login result replaces result, so earlier
                                                // failures that CheckAbort let through no longer
                                                // show in it.
                                                if (this.CheckAbort(result, meterstatectl))
                                                {
                                                    return result;
                                                }

                                                // Writes one register per path from the stored delta
                                                // time means.
                                                for (
                                                    ushort pathcounter = 0;
                                                    pathcounter < avgOffsetDeltaTimeS.GetPathCount();
                                                    pathcounter++)
                                                {
                                                    // Converts seconds to a fixed-point value with 40
                                                    // fractional bits by multiplying by 2^40, about
                                                    // 1.0995e12, and truncating toward zero: 5e-11 s
                                                    // gives 54.97 and is written as 54, while -5e-11 s
                                                    // is written as -54.
                                                    int fixpoint =
                                                        (int)
                                                        (avgOffsetDeltaTimeS.Get(pathcounter)
                                                         * Math.Pow(2, 40));
                                                    // The same localized message is shown for every
                                                    // path; the null fallback keeps the label a string.
                                                    pp.StatusLabel =
                                                        PreAdjustmentControl.PredefinedMessages
                                                            .WaitUntilRegisterWriteFinished(pp.Setting.Culture) ?? "";

                                                    string ZEROOFFSET_REG = string.Empty;

                                                    // Paths 0 to 2 map to ZeroOffset1 to ZeroOffset3,
                                                    // and any other index uses ZeroOffset1.
                                                    switch (pathcounter)
                                                    {
                                                        case 0:
                                                            ZEROOFFSET_REG = Register.Genesisflow.ZeroOffset1;
                                                            break;
                                                        case 1:
                                                            ZEROOFFSET_REG = Register.Genesisflow.ZeroOffset2;
                                                            break;
                                                        case 2:
                                                            ZEROOFFSET_REG = Register.Genesisflow.ZeroOffset3;
                                                            break;
                                                        default:
                                                            ZEROOFFSET_REG = Register.Genesisflow.ZeroOffset1;
                                                            break;
                                                    }

                                                    // Each write overwrites result, so a passing write
                                                    // can follow a failed one when CheckAbort did not
                                                    // report true in between.
                                                    result =
                                                        this.WriteRegisterSafe<int>(
                                                            meterstatectl.Meter,
                                                            string.Format(
                                                                "Zero flow offset Path {0}",
                                                                (pathcounter + 1)),
                                                            ZEROOFFSET_REG,
                                                            fixpoint,
                                                            true);

                                                    if (this.CheckAbort(result, meterstatectl))
                                                    {
                                                        return result;
                                                    }
                                                }

                                                // Holds the result of the last register write, or of
                                                // ReLogin when there are no paths.
                                                return result;
                                            }));
                            }

                            // The meter tasks start only now, after all of them have been created
                            // and their queues cleared.
                            offsetTasks.ForEach(t => t.Start());
                            // Polls once a second instead of awaiting; the tasks' results are
                            // never read, and a task that throws becomes faulted, which still
                            // counts as completed here.
                            while (offsetTasks.Any(t => !t.IsCompleted))
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                            // Returns true whatever the meter tasks returned; each meter's outcome
                            // is handled through CheckAbort inside its own task.
                            return true;
                        }));

            // The list holds one task, not yet started.
            return tasks;
        }
    }
}
