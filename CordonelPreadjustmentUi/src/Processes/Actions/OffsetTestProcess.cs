/*
 * Runs a zero-flow offset test on every enabled meter and writes the measured offset into each
 * meter's zero-offset registers. One outer task waits out a settling countdown, then starts one
 * task per meter in parallel and polls once a second until all of them have completed. Each meter
 * task collects calibration records until every path has enough lines. It then averages the up and
 * down amplitudes and the delta time of flight per path, checks bad-record counts, amplitudes and
 * offset against the settings, logs the results, logs in again and writes the scaled offsets.
 * After each stage CheckAbort is called with the current success flag, and a true result ends that
 * task early.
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
  /// <summary>
  /// Builds the task list for the offset test step; the stage name, status-panel item, messages and
  /// expected duration go straight to BaseProcess.
  /// </summary>
  public class OffsetTestProcess : BaseProcess
  {
    public OffsetTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
      : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
    {
    }

    /// <summary>
    /// Hands the shared CurrentProcessProgress to doWorkProcess; the returned list holds one task
    /// that is created here but not started.
    /// </summary>
    public override List<Task> StartWork()
    {
      return this.doWorkProcess(this.CurrentProcessProgress);
    }

    /// <summary>
    /// pp is captured by every task, so the status label, debug messages and settings are shared by
    /// all meters running in parallel.
    /// </summary>
    private List<Task> doWorkProcess(ProcessProgress pp)
    {
      // Meters are picked once, before the task runs; enabling or disabling a meter afterwards
      // does not change this run.
      List<MeterStateControl> metersToProcess = this.MeterStateCtls.Where(e => e.IsEnabled).ToList();
      List<Task> tasks = new List<Task>();
      tasks.Add(new Task<bool>(() =>
      {
        // The countdown runs from the setting down to 0 inclusive, so a setting of 10 shows 10
        // through 0 and waits about 11 seconds.
        int settlingSecondsLeft = pp.Setting.OffsetTestSettlingTime;
        while (settlingSecondsLeft >= 0)
        {
          // Checked once a second with success true and no meter, so an abort during settling ends
          // the whole step before any meter task is created.
          if (this.CheckAbort(true, null))
            return false;
          pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(pp.Setting.Culture) + settlingSecondsLeft.ToString(pp.Setting.Culture);
          Thread.Sleep(1000);
          --settlingSecondsLeft;
        }
        List<Task> meterTasks = new List<Task>();
        foreach (MeterStateControl meterctl in metersToProcess)
        {
          // Old records are cleared before the meter task is created, so the counts and means
          // cover only lines received after settling.
          meterctl.Meter.CurrentRecords.Clear();
          meterTasks.Add(new Task<bool>(() =>
          {
            bool success = true;
            bool collecting = true;
            MultiPathDataLogContainer<int> lineCounts = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
            // The budget is shared by all paths: each poll in which a path gained fewer than two
            // lines costs one, so three stalled paths use it up after 100 polls, about 180
            // seconds.
            int timeoutCounter = 300;
            lineCounts.Update(null, -1);
            Thread.Sleep(1800);
            while (collecting)
            {
              List<CalibrationRecord> records = new List<CalibrationRecord>();
              try
              {
                // The records are read into a snapshot; a failed read is retried once, and a
                // second failure stops collection with success false and an empty snapshot.
                records = meterctl.Meter.CurrentRecords.ToList();
              }
              catch (Exception ex)
              {
                try
                {
                  records = meterctl.Meter.CurrentRecords.ToList();
                }
                catch (Exception)
                {
                  success = false;
                  collecting = false;
                }
              }
              // The target shown is three times the per-path line count.
              pp.StatusLabel = string.Format("{0} {1}/{2}", PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetAqqFinished(pp.Setting.Culture), records.Count, (pp.Setting.OffsetTestNumberOfLines * 3));
              Thread.Sleep(1800);
              for (ushort path = 0; path < pp.Setting.NumberOfPaths; ++path)
              {
                int lineCount = records.Count(c => c.Channel == path + 1);
                int previousCount = lineCounts.Get(path);
                // A path must grow by at least two lines per poll; for example 40 then 41 counts
                // as stalled, while 40 then 42 does not.
                if (lineCount <= previousCount + 1)
                {
                  pp.DebugMessage(string.Format("Warn! Receive no new lines on path {0}", path), meterctl.Slot, "DC", meterctl.Meter.PcbId);
                  --timeoutCounter;
                }
                lineCounts.Update(path, lineCount);
              }
              // Reaching the timeout ends collection with success false.
              if (timeoutCounter <= 0)
              {
                pp.DebugMessage(string.Format("Fatal timeout while collecting data. Please check LED singnal. Has {0} from {1}", records.Count, (pp.Setting.OffsetTestNumberOfLines * 3)), meterctl.Slot, "DC", meterctl.Meter.PcbId);
                success = false;
              }
              if (this.CheckAbort(success, meterctl))
                return success;
              // enoughLines holds only if every path has at least OffsetTestNumberOfLines records,
              // valid or not; the loop then ends with success true.
              bool enoughLines = true;
              ushort pathIndex = 0;
              List<CalibrationRecord> pathRecords;
              while (pathIndex < pp.Setting.NumberOfPaths)
              {
                pathRecords = records.Where(c => c.Channel == pathIndex + 1).ToList();
                // With OffsetTestNumberOfLines = 200, more than 20 invalid records on one path
                // fails it and ends the line-count check.
                if (pathRecords.Count(v => !v.IsValid) > pp.Setting.OffsetTestNumberOfLines * 0.1)
                {
                  pp.DebugMessage(string.Format(" To many bad data Packages {0}; PATH {1}; Linecounter = {2}", meterctl.Meter.Slot, ((uint) pathIndex + 1U), pathRecords.Count), null, "DC", "");
                  success = false;
                  enoughLines = false;
                  break;
                }
                if (pathRecords.Count < pp.Setting.OffsetTestNumberOfLines)
                  enoughLines = false;
                ++pathIndex;
              }
              if (enoughLines)
              {
                success = true;
                collecting = false;
              }
              if (this.CheckAbort(success, meterctl))
                return success;
            }
            // Records are read again from the meter here instead of being taken from the last
            // snapshot, and are split per path into valid and invalid lists.
            MultiPathDataLogContainer<List<CalibrationRecord>> badRecords = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);
            MultiPathDataLogContainer<List<CalibrationRecord>> validRecords = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);
            ushort recordPath = 0;
            List<CalibrationRecord> badPathRecords;
            while (recordPath < validRecords.GetPathCount())
            {
              List<CalibrationRecord> validPathRecords = meterctl.Meter.CurrentRecords.ToList().Where(c => c.Channel == recordPath + 1 && c.IsValid).ToList();
              validRecords.Update(recordPath, validPathRecords);
              badPathRecords = meterctl.Meter.CurrentRecords.ToList().Where(c => c.Channel == recordPath + 1 && !c.IsValid).ToList();
              badRecords.Update(recordPath, badPathRecords);
              ++recordPath;
            }
            pp.DebugMessage("Calculating mean values", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
            MultiPathDataLogContainer<double> meanAmplitudeUp = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
            MultiPathDataLogContainer<double> meanAmplitudeDown = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
            MultiPathDataLogContainer<double> meanDeltaTimeOfFlight = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
            for (ushort meanPath = 0; meanPath < validRecords.GetPathCount(); ++meanPath)
            {
              // A path with no valid records divides 0 by 0, which gives NaN; it counts as a zero mean.
              double meanUp = validRecords.Get(meanPath).Sum(ad => ad.AmplitudeUpV) / validRecords.Get(meanPath).Count;
              double meanDown = validRecords.Get(meanPath).Sum(ad => ad.AmplitudeDownV) / validRecords.Get(meanPath).Count;
              double meanDelta = validRecords.Get(meanPath).Sum(ad => ad.DeltaTimeOfFlightS) / validRecords.Get(meanPath).Count;
              // With a single path, a zero or missing mean is only logged; with more paths it
              // fails the meter.
              if (meanUp == 0.0 || meanDown == 0.0 || meanDelta == 0.0 || validRecords.Get(meanPath).Count == 0)
              {
                pp.DebugMessage(string.Format("Mean value is zero at {0}; PATH{1}", meterctl.Meter.Slot, (meanPath + 1)), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
                if (pp.Setting.NumberOfPaths != 1)
                  success = false;
              }
              if (this.CheckAbort(success, meterctl))
                return success;
              meanAmplitudeUp.Update(meanPath, meanUp);
              meanAmplitudeDown.Update(meanPath, meanDown);
              meanDeltaTimeOfFlight.Update(meanPath, meanDelta);
            }
            // The three flags are gathered over all paths before any decision is made, so every
            // path is logged even after one of them fails.
            bool badDataOk = true;
            bool amplitudeOk = true;
            bool deltaTimeOk = true;
            for (ushort path = 0; path < validRecords.GetPathCount(); ++path)
            {
              pp.DebugMessage(string.Format("Bad data at PATH{0}:{1}", (path + 1), badRecords.Get(path).Count()), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
              if (badRecords.Get(path).Count() > pp.Setting.OffsetTestBadDataLimit)
              {
                badDataOk = false;
                pp.DebugMessage("Bad datacheck failed!", meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
              }
              pp.DebugMessage(string.Format("Average positive amplitude, PATH{0}:  {1}mV", (path + 1), Math.Round(meanAmplitudeUp.Get(path), 2).ToString("000.00")), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
              pp.DebugMessage(string.Format("Average negative amplitude, PATH{0}:  {1}mV", (path + 1), Math.Round(meanAmplitudeDown.Get(path), 2).ToString("000.00")), meterctl.Meter.Slot, "DC", meterctl.Meter.PcbId);
              meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average positive amplitude PATH {0}", (path + 1)), Math.Round(meanAmplitudeUp.Get(path), 2).ToString("000.00") + "mV");
              meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average negative amplitude PATH {0}", (path + 1)), Math.Round(meanAmplitudeDown.Get(path), 2).ToString("000.00") + "mV");
              // For DN15 and DN20 meters the lower amplitude limit is set to 180 on the shared
              // settings before the check, replacing the configured value.
              if (pp.Setting.MeterSize == Jaltelio.Common.Logic.ProductionOrderCore.OrderData.MeterSize.DN15 || pp.Setting.MeterSize == Jaltelio.Common.Logic.ProductionOrderCore.OrderData.MeterSize.DN20)
                pp.Setting.OffsetTestLowerVoltageLimitMV = 180;
              // Both the up and the down mean must lie within the lower and upper limits, bounds
              // included; if either one falls outside, the amplitude check fails.
              if (meanAmplitudeUp.Get(path) > pp.Setting.OffsetTestUpperVoltageLimitMV || meanAmplitudeUp.Get(path) < pp.Setting.OffsetTestLowerVoltageLimitMV || (meanAmplitudeDown.Get(path) < pp.Setting.OffsetTestLowerVoltageLimitMV || meanAmplitudeDown.Get(path) > pp.Setting.OffsetTestUpperVoltageLimitMV))
              {
                amplitudeOk = false;
                pp.DebugMessage("Amplitude check failed!", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
              }
              // Multiplying seconds by 10^12 gives picoseconds; for example 2.5e-11 s is logged as
              // 025.00.
              pp.DebugMessage(string.Format("Average delta time of flight valuePATH{0}:  Raw{1} -> in picoseconds= {2}", (path + 1), meanDeltaTimeOfFlight.Get(path), Math.Round(meanDeltaTimeOfFlight.Get(path) * Math.Pow(10.0, 12.0), 2).ToString("000.00")), meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
              meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average delta time of flight value PATH {0} RAW ", (path + 1)), string.Format("{0}", meanDeltaTimeOfFlight.Get(path)));
              meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average delta time of flight value PATH {0} picoseconds ", (path + 1)), Math.Round(meanDeltaTimeOfFlight.Get(path) * Math.Pow(10.0, 12.0), 2).ToString("000.00") ?? "");
              // The limit is applied to the picosecond figure logged above. A limit L accepts
              // values from -L to L inclusive.
              if (meanDeltaTimeOfFlight.Get(path) * Math.Pow(10.0, 12.0) > pp.Setting.OffsetTestOffsetLimitPS || meanDeltaTimeOfFlight.Get(path) * Math.Pow(10.0, 12.0) < -(double) pp.Setting.OffsetTestOffsetLimitPS)
              {
                pp.DebugMessage("Delta time of flight check failed", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
                deltaTimeOk = false;
              }
            }
            // When a check fails, a multi-path meter stops only if CheckAbort reports an abort; a
            // single-path meter goes on to write its offsets regardless.
            if (!(badDataOk && amplitudeOk && deltaTimeOk))
            {
              pp.DebugMessage("Skip offset test at least one test is failed", meterctl.Meter.Slot, "APP", meterctl.Meter.PcbId);
              if (pp.Setting.NumberOfPaths != 1 && this.CheckAbort(false, meterctl))
                return false;
            }
            // A fresh login comes before the register writes; its result becomes success and is
            // checked for abort.
            success = meterctl.Meter.ReLogin();
            if (this.CheckAbort(success, meterctl))
              return success;
            for (ushort path = 0; path < meanDeltaTimeOfFlight.GetPathCount(); ++path)
            {
              // The mean offset in seconds is scaled by 2^40 and truncated toward zero; 2.5e-11 s
              // gives about 27.49, which is written as 27.
              int offsetValue = (int) (meanDeltaTimeOfFlight.Get(path) * Math.Pow(2.0, 40.0));
              pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture) ?? "";
              string regName = string.Empty;
              // Only paths 0, 1 and 2 map to the ZeroOffset1 to ZeroOffset3 registers; any other
              // index shows a message box and leaves regName empty.
              switch (path)
              {
                case 0:
                  regName = Register.Genesisflow.ZeroOffset1;
                  break;
                case 1:
                  regName = Register.Genesisflow.ZeroOffset2;
                  break;
                case 2:
                  regName = Register.Genesisflow.ZeroOffset3;
                  break;
                default:
                  System.Windows.Forms.MessageBox.Show(string.Format("Path number incorrect {0}", path));
                  break;
              }
              // For multi-path meters each write is checked for abort; for a single path the write
              // result is discarded and success is forced to true.
              if (pp.Setting.NumberOfPaths != 1)
              {
                success = this.WriteRegisterSafe<int>(meterctl.Meter, string.Format("Zero flow offset Path {0}", (path + 1)), regName, offsetValue, true);
                if (this.CheckAbort(success, meterctl))
                  return success;
              }
              else
              {
                success = this.WriteRegisterSafe<int>(meterctl.Meter, string.Format("Zero flow offset Path {0}", (path + 1)), regName, offsetValue, true);
                success = true;
              }
            }
            // After all writes, success holds the result of the last write, or true for a
            // single-path meter.
            return success;
          }));
        }
        // All meter tasks start together and are polled once a second; the outer task returns true
        // whatever each meter task returned.
        meterTasks.ForEach(t => t.Start());
        while (meterTasks.Any(t => !t.IsCompleted))
          Thread.Sleep(1000);
        return true;
      }));
      return tasks;
    }
  }
}
