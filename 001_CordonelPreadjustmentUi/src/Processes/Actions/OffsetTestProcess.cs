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
  /// Waits for the flow to settle, then collects measurement records per path on each enabled
  /// meter. It checks bad data, amplitudes and delta time of flight, logs the means and writes each
  /// path's mean as the zero-flow offset.
  /// </summary>
  public class OffsetTestProcess : BaseProcess
  {
    public OffsetTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState, string performMessage, string failedMessage, int? expectedTimeS)
      : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
    {
    }

    public override List<Task> StartWork()
    {
      return this.doWorkProcess(this.CurrentProcessProgress);
    }

    /// <summary>
    /// Returns one outer task that runs the settling countdown and then the per-meter tasks.
    /// </summary>
    private List<Task> doWorkProcess(ProcessProgress pp)
    {
      // Snapshot of the meters enabled when StartWork is called; enabling a meter later does not
      // add it to this run.
      List<MeterStateControl> metersToProcess = (((IEnumerable<MeterStateControl>) this.MeterStateCtls).Where<MeterStateControl>((Func<MeterStateControl, bool>) (e => e.IsEnabled))).ToList<MeterStateControl>();
      List<Task> tasks = new List<Task>();
      // The task is created unstarted; the caller has to start it.
      tasks.Add((Task) new Task<bool>((Func<bool>) (() =>
      {
        int settlingSecondsLeft = pp.Setting.OffsetTestSettlingTime;
        // Counts down to 0 inclusive, so a settling time of 10 waits about 11 seconds.
        while (settlingSecondsLeft >= 0)
        {
          if (this.CheckAbort(true, null))
            return false;
          pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetWaitForSettling(pp.Setting.Culture) + settlingSecondsLeft.ToString((IFormatProvider) pp.Setting.Culture);
          Thread.Sleep(1000);
          --settlingSecondsLeft;
        }
        List<Task> meterTasks = new List<Task>();
        using (List<MeterStateControl>.Enumerator enumerator = metersToProcess.GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            // Declared inside the loop so each meter task captures its own control.
            MeterStateControl meterctl = enumerator.Current;
            // The records are cleared before the meter task is created, so the counts include only
            // records that arrive during this test.
            meterctl.Meter.CurrentRecords.Clear<CalibrationRecord>();
            meterTasks.Add((Task) new Task<bool>((Func<bool>) (() =>
            {
              bool success = true;
              bool collecting = true;
              MultiPathDataLogContainer<int> lineCounts = new MultiPathDataLogContainer<int>(pp.Setting.NumberOfPaths);
              int timeoutCounter = 300;
              lineCounts.Update(new int?(), -1);
              Thread.Sleep(1800);
              while (collecting)
              {
                List<CalibrationRecord> records = new List<CalibrationRecord>();
                try
                {
                  // A failed read is retried once. A second failure ends collection with success
                  // false.
                  records = meterctl.Meter.CurrentRecords.ToList<CalibrationRecord>();
                }
                catch (Exception ex)
                {
                  try
                  {
                    records = meterctl.Meter.CurrentRecords.ToList<CalibrationRecord>();
                  }
                  catch (Exception)
                  {
                    success = false;
                    collecting = false;
                  }
                }
                // The target shown is three times the per-path line count whatever NumberOfPaths
                // is. For example, 100 lines shows n/300.
                pp.StatusLabel = string.Format("{0} {1}/{2}", (object) PreAdjustmentControl.PredefinedMessages.ZeroflowOffsetAqqFinished(pp.Setting.Culture), (object) records.Count, (object) (pp.Setting.OffsetTestNumberOfLines * 3));
                Thread.Sleep(1800);
                for (ushort path = 0; (int) path < pp.Setting.NumberOfPaths; ++path)
                {
                  // Channels are 1-based: path index 0 corresponds to channel 1.
                  int lineCount = records.Count<CalibrationRecord>((Func<CalibrationRecord, bool>) (c => c.Channel == (int) path + 1));
                  int previousCount = lineCounts.Get((int) path);
                  // A path counts as stalled when it gained at most one line since the last poll.
                  // Each stalled path costs one tick, so three stalled paths use three of the 300
                  // ticks per poll.
                  if (lineCount <= previousCount + 1)
                  {
                    pp.DebugMessage(string.Format("Warn! Receive no new lines on path {0}", (object) path), new int?(meterctl.Slot), "DC", meterctl.Meter.PcbId);
                    --timeoutCounter;
                  }
                  lineCounts.Update(new int?((int) path), lineCount);
                }
                // Reaching the timeout ends collection with success false.
                if (timeoutCounter <= 0)
                {
                  pp.DebugMessage(string.Format("Fatal timeout while collecting data. Please check LED singnal. Has {0} from {1}", (object) records.Count, (object) (pp.Setting.OffsetTestNumberOfLines * 3)), new int?(meterctl.Slot), "DC", meterctl.Meter.PcbId);
                  success = false;
                }
                if (this.CheckAbort(success, meterctl))
                  return success;
                bool enoughLines = true;
                ushort pathIndex = 0;
                List<CalibrationRecord> pathRecords;
                while ((int) pathIndex < pp.Setting.NumberOfPaths)
                {
                  pathRecords = records.Where<CalibrationRecord>((Func<CalibrationRecord, bool>) (c => c.Channel == (int) pathIndex + 1)).ToList<CalibrationRecord>();
                  // With OffsetTestNumberOfLines = 200, more than 20 invalid records on one path
                  // fails it and ends the line-count check.
                  if (pathRecords.Count<CalibrationRecord>((Func<CalibrationRecord, bool>) (v => !v.IsValid)) > (double) pp.Setting.OffsetTestNumberOfLines * 0.1)
                  {
                    pp.DebugMessage(string.Format(" To many bad data Packages {0}; PATH {1}; Linecounter = {2}", (object) meterctl.Meter.Slot, (object) ((uint) pathIndex + 1U), (object) pathRecords.Count), new int?(), "DC", "");
                    success = false;
                    enoughLines = false;
                    break;
                  }
                  // Collection ends only when every path holds at least OffsetTestNumberOfLines
                  // records, valid or invalid.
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
              MultiPathDataLogContainer<List<CalibrationRecord>> badRecords = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);
              MultiPathDataLogContainer<List<CalibrationRecord>> validRecords = new MultiPathDataLogContainer<List<CalibrationRecord>>(pp.Setting.NumberOfPaths);
              ushort recordPath = 0;
              List<CalibrationRecord> badPathRecords;
              while ((int) recordPath < validRecords.GetPathCount())
              {
                // Reads the meter's record list again rather than the last polled snapshot, so
                // these lists can hold more records than the loop counted.
                List<CalibrationRecord> validPathRecords = meterctl.Meter.CurrentRecords.ToList<CalibrationRecord>().Where<CalibrationRecord>((Func<CalibrationRecord, bool>) (c => c.Channel == (int) recordPath + 1 && c.IsValid)).ToList<CalibrationRecord>();
                validRecords.Update(new int?((int) recordPath), validPathRecords);
                badPathRecords = meterctl.Meter.CurrentRecords.ToList<CalibrationRecord>().Where<CalibrationRecord>((Func<CalibrationRecord, bool>) (c => c.Channel == (int) recordPath + 1 && !c.IsValid)).ToList<CalibrationRecord>();
                badRecords.Update(new int?((int) recordPath), badPathRecords);
                ++recordPath;
              }
              pp.DebugMessage("Calculating mean values", new int?(meterctl.Meter.Slot), "APP", meterctl.Meter.PcbId);
              MultiPathDataLogContainer<double> meanAmplitudeUp = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
              MultiPathDataLogContainer<double> meanAmplitudeDown = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
              MultiPathDataLogContainer<double> meanDeltaTimeOfFlight = new MultiPathDataLogContainer<double>(pp.Setting.NumberOfPaths);
              for (ushort meanPath = 0; (int) meanPath < validRecords.GetPathCount(); ++meanPath)
              {
                // A path with no valid records divides 0 by 0, which gives NaN; it counts as a zero mean.
                double meanUp = ((IEnumerable<CalibrationRecord>) validRecords.Get((int) meanPath)).Sum<CalibrationRecord>((Func<CalibrationRecord, double>) (ad => ad.AmplitudeUpV)) / (double) validRecords.Get((int) meanPath).Count;
                double meanDown = ((IEnumerable<CalibrationRecord>) validRecords.Get((int) meanPath)).Sum<CalibrationRecord>((Func<CalibrationRecord, double>) (ad => ad.AmplitudeDownV)) / (double) validRecords.Get((int) meanPath).Count;
                double meanDelta = ((IEnumerable<CalibrationRecord>) validRecords.Get((int) meanPath)).Sum<CalibrationRecord>((Func<CalibrationRecord, double>) (ad => ad.DeltaTimeOfFlightS)) / (double) validRecords.Get((int) meanPath).Count;
                if (meanUp == 0.0 || meanDown == 0.0 || meanDelta == 0.0 || validRecords.Get((int) meanPath).Count == 0)
                {
                  pp.DebugMessage(string.Format("Mean value is zero at {0}; PATH{1}", (object) meterctl.Meter.Slot, (object) (meanPath + 1)), new int?(meterctl.Meter.Slot), "DC", meterctl.Meter.PcbId);
                  // On single-path meters a zero mean is only logged and does not fail the meter.
                  if (pp.Setting.NumberOfPaths != 1)
                    success = false;
                }
                if (this.CheckAbort(success, meterctl))
                  return success;
                meanAmplitudeUp.Update(new int?((int) meanPath), meanUp);
                meanAmplitudeDown.Update(new int?((int) meanPath), meanDown);
                meanDeltaTimeOfFlight.Update(new int?((int) meanPath), meanDelta);
              }
              bool badDataOk = true;
              bool amplitudeOk = true;
              bool deltaTimeOk = true;
              for (ushort path = 0; (int) path < validRecords.GetPathCount(); ++path)
              {
                pp.DebugMessage(string.Format("Bad data at PATH{0}:{1}", (object) (path + 1), (object) badRecords.Get((int) path).Count<CalibrationRecord>()), new int?(meterctl.Meter.Slot), "DC", meterctl.Meter.PcbId);
                if (badRecords.Get((int) path).Count<CalibrationRecord>() > pp.Setting.OffsetTestBadDataLimit)
                {
                  badDataOk = false;
                  pp.DebugMessage("Bad datacheck failed!", new int?(meterctl.Meter.Slot), "DC", meterctl.Meter.PcbId);
                }
                pp.DebugMessage(string.Format("Average positive amplitude, PATH{0}:  {1}mV", (object) (path + 1), (object) Math.Round(meanAmplitudeUp.Get((int) path), 2).ToString("000.00")), new int?(meterctl.Meter.Slot), "DC", meterctl.Meter.PcbId);
                pp.DebugMessage(string.Format("Average negative amplitude, PATH{0}:  {1}mV", (object) (path + 1), (object) Math.Round(meanAmplitudeDown.Get((int) path), 2).ToString("000.00")), new int?(meterctl.Meter.Slot), "DC", meterctl.Meter.PcbId);
                meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average positive amplitude PATH {0}", (object) (path + 1)), Math.Round(meanAmplitudeUp.Get((int) path), 2).ToString("000.00") + "mV");
                meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average negative amplitude PATH {0}", (object) (path + 1)), Math.Round(meanAmplitudeDown.Get((int) path), 2).ToString("000.00") + "mV");
                // For DN15 and DN20 this overwrites the lower limit in the shared setting object,
                // so 180 mV stays in effect for every later check that reads pp.Setting, including
                // other meters' tasks.
                if (pp.Setting.MeterSize == Jaltelio.Common.Logic.ProductionOrderCore.OrderData.MeterSize.DN15 || pp.Setting.MeterSize == Jaltelio.Common.Logic.ProductionOrderCore.OrderData.MeterSize.DN20)
                  pp.Setting.OffsetTestLowerVoltageLimitMV = 180;
                if (meanAmplitudeUp.Get((int) path) > pp.Setting.OffsetTestUpperVoltageLimitMV || meanAmplitudeUp.Get((int) path) < pp.Setting.OffsetTestLowerVoltageLimitMV || (meanAmplitudeDown.Get((int) path) < pp.Setting.OffsetTestLowerVoltageLimitMV || meanAmplitudeDown.Get((int) path) > pp.Setting.OffsetTestUpperVoltageLimitMV))
                {
                  amplitudeOk = false;
                  pp.DebugMessage("Amplitude check failed!", new int?(meterctl.Meter.Slot), "APP", meterctl.Meter.PcbId);
                }
                pp.DebugMessage(string.Format("Average delta time of flight valuePATH{0}:  Raw{1} -> in picoseconds= {2}", (object) (path + 1), (object) meanDeltaTimeOfFlight.Get((int) path), (object) Math.Round(meanDeltaTimeOfFlight.Get((int) path) * Math.Pow(10.0, 12.0), 2).ToString("000.00")), new int?(meterctl.Meter.Slot), "APP", meterctl.Meter.PcbId);
                meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average delta time of flight value PATH {0} RAW ", (object) (path + 1)), string.Format("{0}", (object) meanDeltaTimeOfFlight.Get((int) path)));
                meterctl.Meter.calibrationResult.AddAdditionalLog(string.Format("Offset Average delta time of flight value PATH {0} picoseconds ", (object) (path + 1)), Math.Round(meanDeltaTimeOfFlight.Get((int) path) * Math.Pow(10.0, 12.0), 2).ToString("000.00") ?? "");
                // The limit is applied to the picosecond figure logged above. A limit L accepts
                // values from -L to L inclusive.
                if (meanDeltaTimeOfFlight.Get((int) path) * Math.Pow(10.0, 12.0) > (double) pp.Setting.OffsetTestOffsetLimitPS || meanDeltaTimeOfFlight.Get((int) path) * Math.Pow(10.0, 12.0) < -(double) pp.Setting.OffsetTestOffsetLimitPS)
                {
                  pp.DebugMessage("Delta time of flight check failed", new int?(meterctl.Meter.Slot), "APP", meterctl.Meter.PcbId);
                  deltaTimeOk = false;
                }
              }
              if (!(badDataOk && amplitudeOk && deltaTimeOk))
              {
                pp.DebugMessage("Skip offset test at least one test is failed", new int?(meterctl.Meter.Slot), "APP", meterctl.Meter.PcbId);
                // Single-path meters go on to the register write even when a check failed.
                if (pp.Setting.NumberOfPaths != 1 && this.CheckAbort(false, meterctl))
                  return false;
              }
              // Logs in to the meter again before the offset registers are written.
              success = meterctl.Meter.ReLogin();
              if (this.CheckAbort(success, meterctl))
                return success;
              for (ushort path = 0; (int) path < meanDeltaTimeOfFlight.GetPathCount(); ++path)
              {
                // The cast truncates toward zero: a mean of 1e-12 gives 1e-12 * 2^40 ≈ 1.0995,
                // which is written as 1.
                int offsetValue = (int) ((double) meanDeltaTimeOfFlight.Get((int) path) * Math.Pow(2.0, 40.0));
                pp.StatusLabel = PreAdjustmentControl.PredefinedMessages.WaitUntilRegisterWriteFinished(pp.Setting.Culture) ?? "";
                string regName = string.Empty;
                // Only path indices 0 to 2 map to a zero-offset register.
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
                    System.Windows.Forms.MessageBox.Show(string.Format("Path number incorrect {0}", (object) path));
                    break;
                }
                if (pp.Setting.NumberOfPaths != 1)
                {
                  success = this.WriteRegisterSafe<int>(meterctl.Meter, string.Format("Zero flow offset Path {0}", (object) (path + 1)), regName, offsetValue, true);
                  if (this.CheckAbort(success, meterctl))
                    return success;
                }
                else
                {
                  // For single-path meters the write result is discarded and the meter is reported
                  // as successful.
                  success = this.WriteRegisterSafe<int>(meterctl.Meter, string.Format("Zero flow offset Path {0}", (object) (path + 1)), regName, offsetValue, true);
                  success = true;
                }
              }
              return success;
            })));
          }
        }
        // All meter tasks start together once every task has been created. The outer task then
        // polls once per second until all have completed.
        meterTasks.ForEach((Action<Task>) (t => t.Start()));
        while (meterTasks.Any<Task>((Func<Task, bool>) (t => !t.IsCompleted)))
          Thread.Sleep(1000);
        // Always true; each meter's outcome is only in that meter's own Task<bool>.
        return true;
      })));
      return tasks;
    }
  }
}
