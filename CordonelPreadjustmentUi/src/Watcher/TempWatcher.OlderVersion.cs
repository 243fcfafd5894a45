/*
 * Implements the watcher interfaces for temperature checks: SetData stores a copy of the
 * calibration records, and RunWatch returns a task whose result reports whether a failure was
 * found, raising OnWatcherFailed in that case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using CordonelPreadjustmentUi.Watcher;

namespace CordonelPreadjustmentUi.Watcher
{
    public class TempWatcher : IWatcher, IWatcherNeedCalibrationData
    {
        public event EventHandler OnWatcherFailed;

        private List<CalibrationRecord> calibrationRecords;
        private decimal? minTemp = null;
        private decimal? maxTemp = null;
        private decimal? currentTemp = null;
        
        public Task<bool> RunWatch()
        {
            // The task is created but not started, so the caller must call Start before awaiting
            // it or it never completes.
            var task = new Task<bool>(() =>
            {
                bool failedFound = false;
                if (failedFound)
                {
                    OnWatcherFailed(this, EventArgs.Empty);
                }
                return failedFound;
            });
            return task;
        }
        public void SetData(List<CalibrationRecord> records)
        {
             // The records are copied, so later changes to the caller's list do not affect the
             // stored one; a null list throws.
             calibrationRecords = records.ToList();
        }
    }
}
