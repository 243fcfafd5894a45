/*
 * A temperature watcher that keeps the calibration records passed to SetData and hands out its
 * check as a task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;

namespace CordonelPreadjustmentUi.Watcher
{
    public class TempWatcher : IWatcher, IWatcherNeedCalibrationData
    {
        private List<CalibrationRecord> calibrationRecords;

        public event EventHandler OnWatcherFailed;

        private decimal? _minTemp;
        private decimal? _maxTemp;
        private decimal? _currentTemp;

        public Task<Boolean> RunWatch()
        {
            // The task is created but not started. The caller must call Start on it, because
            // awaiting an unstarted task never completes.
            return new Task<Boolean>(() =>
            {
                var failedFound = false;
                if (failedFound)
                {
                    OnWatcherFailed(this, EventArgs.Empty);
                }
                return failedFound;
            });
        }

        public void SetData(List<CalibrationRecord> records)
        {
            // ToList copies the list, so later changes to the caller's list are not seen here.
            calibrationRecords = records.ToList();
        }
    }
}
