/*
 * Two contracts for watchers. One runs a watch as a task that returns a bool and raises
 * OnWatcherFailed, and the other receives calibration records through SetData.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;

namespace CordonelPreadjustmentUi.Watcher
{
    public interface IWatcher
    {
        event EventHandler OnWatcherFailed;

        Task<bool> RunWatch();
    }

    public interface IWatcherNeedCalibrationData
    {
        void SetData(List<CalibrationRecord> records);
    }
}
