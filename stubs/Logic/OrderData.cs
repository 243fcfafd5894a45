// Stand-in for the maker's production-order and product-mapping libraries: meter sizes and the
// calibration result that is posted to the calibration service.
using System.Collections.Generic;

namespace Jaltelio.Common.Logic.ProductionOrderCore.OrderData
{
    public enum MeterSize
    {
        DN15 = 15,
        DN20 = 20,
        DN32 = 32
    }
}

namespace Logic.ProductionToProductMapper.Cordonel
{
    public enum MeterSize
    {
        QN_15mm = 15
    }

    public class CalibrationResult
    {
        public Dictionary<string, string> AdditionalLogInfos { get; set; } = new Dictionary<string, string>();

        public void AddAdditionalLog(string key, string value)
        {
            AdditionalLogInfos[key] = value;
        }

        public bool Succesfull { get; set; }
        public ushort MeterSize { get; set; }
        public ushort FirstHitUpdatePeriod { get; set; }
        public ushort FirstHitShift { get; set; }
        public ushort FirstHitPercent1 { get; set; }
        public ushort FirstHitPercent2 { get; set; }
        public ushort FirstHitPercent3 { get; set; }
        public uint CalFactor1 { get; set; }
        public uint CalFactor2 { get; set; }
        public uint CalFactor3 { get; set; }
        public int ZeroOffset1 { get; set; }
        public int ZeroOffset2 { get; set; }
        public int ZeroOffset3 { get; set; }
        public int ToFTempOffset1 { get; set; }
        public int ToFTempOffset2 { get; set; }
        public int ToFTempOffset3 { get; set; }
    }
}
