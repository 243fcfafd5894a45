/*
 * Read access to one counter snapshot: total, forward and reverse volume, time, channel, sync
 * mark, and the volume and time sizes that BaseMeasurement treats as the rollover step.
 */
using System;
using Jaltelio.Common.CommonCore.Consts;

namespace Jaltelio.Common.Metrology.Measurements
{
    public interface IMeasurementRecord : ICloneable
    {
        double GetVolumeCm();
        double GetNegativeReserveVolumeCm();
        double GetForwardVolumeCm();
        double GetTimeS();
        
        SyncMarkRecord GetDataSyncMark();
        
        int GetChannel();

        double GetOverflowVolumeCm();
        double GetOverflowTimeS();
    }
}
