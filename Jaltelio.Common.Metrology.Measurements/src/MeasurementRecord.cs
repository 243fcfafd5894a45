/*
 * Holds one counter snapshot as public fields, with getters for the interface. Clone makes a
 * memberwise copy, and because every field is a value type the copy shares nothing with its
 * source. FlowRateCmPh, Crc, IsValid and the two timestamps are not reachable through
 * IMeasurementRecord.
 */
#nullable enable
using System;
using Jaltelio.Common.CommonCore.Consts;

namespace Jaltelio.Common.Metrology.Measurements
{
    public class MeasurementRecord : IMeasurementRecord, ICloneable
    {
        public MeasurementRecord(){}

        public double GetVolumeCm() => VolumeCm; 
        public double GetTimeS() => TimeS;
        
        public SyncMarkRecord GetDataSyncMark() => SyncMarkRecord;
        
        public int GetChannel() => Channel;

        public double GetOverflowVolumeCm() => OverflowVolumeCm;

        public double GetOverflowTimeS() => OverflowTimeS;

        public object Clone() => this.MemberwiseClone();

        public double GetNegativeReserveVolumeCm() => NegativeReverseVolumeCm;

        public double GetForwardVolumeCm() => ForwardVolumeCm;

        /// <summary>
        /// Defaults to 0, which matches the default required channel of MeasurementResults.
        /// </summary>
        public int Channel = 0;
        public double VolumeCm;
        public double ForwardVolumeCm;
        public double NegativeReverseVolumeCm;
        public double FlowRateCmPh;
        public double OverflowVolumeCm;
        public double TimeS;
        public double OverflowTimeS;
        public ushort Crc;
        public bool IsValid;
        public SyncMarkRecord SyncMarkRecord;

        public DateTimeOffset DecodedTime;
        public DateTimeOffset ReceivedTime;
    }
}
