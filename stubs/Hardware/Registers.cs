// Stand-in for the maker's Genesis meter driver (Jaltelio.Common.Hardware.*): register names,
// register descriptors, the byte conversion of register values, and the meter's enums.
using System;
using System.Runtime.InteropServices;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    public static class Register
    {
        public static class Genesisflow
        {
            public const string CalFactor1 = "GENESISFLOW_CalFactor1";
            public const string CalFactor2 = "GENESISFLOW_CalFactor2";
            public const string CalFactor3 = "GENESISFLOW_CalFactor3";
            public const string ZeroOffset1 = "GENESISFLOW_ZeroOffset1";
            public const string ZeroOffset2 = "GENESISFLOW_ZeroOffset2";
            public const string ZeroOffset3 = "GENESISFLOW_ZeroOffset3";
            public const string SampleRate = "GENESISFLOW_SampleRate";
            public const string LedMode = "GENESISFLOW_LedMode";
            public const string MeterSize = "GENESISFLOW_MeterSize";
            public const string StoreCalibration = "GENESISFLOW_StoreCalibration";
            public const string TriggerActive = "GENESISFLOW_TriggerActive";
            public const string TriggerIdle = "GENESISFLOW_TriggerIdle";
            public const string FirstHitUpdatePeriod = "GENESISFLOW_FirstHitUpdatePeriod";
            public const string FirstHitShift = "GENESISFLOW_FirstHitShift";
            public const string FirstHitPercent1 = "GENESISFLOW_FirstHitPercent1";
            public const string FirstHitPercent2 = "GENESISFLOW_FirstHitPercent2";
            public const string FirstHitPercent3 = "GENESISFLOW_FirstHitPercent3";
            public const string ToFTempCalibrate = "GENESISFLOW_ToFTempCalibrate";
            public const string ToFTempOffset1 = "GENESISFLOW_ToFTempOffset1";
            public const string ToFTempOffset2 = "GENESISFLOW_ToFTempOffset2";
            public const string ToFTempOffset3 = "GENESISFLOW_ToFTempOffset3";
        }
    }

    /// <summary>Describes one register of a meter's register map.</summary>
    public class RegisterDescriptor
    {
        public RegisterDescriptor(string registerName)
        {
            RegisterName = registerName;
        }

        public string RegisterName { get; }
    }

    /// <summary>Register values travel as little-endian bytes.</summary>
    public static class RegisterConverter
    {
        public static byte[] ValueToByteArray<T>(T value)
        {
            if (value is bool b) return new[] { (byte)(b ? 1 : 0) };
            var size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[8];
            BitConverter.GetBytes(Convert.ToInt64(value)).CopyTo(bytes, 0);
            Array.Resize(ref bytes, size);
            return bytes;
        }

        public static T ByteArrayToValue<T>(byte[] data)
        {
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)Array.Exists(data, d => d != 0);
            }
            var size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[8];
            Array.Copy(data, bytes, Math.Min(data.Length, size));
            var raw = BitConverter.ToInt64(bytes, 0);
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.UInt16: return (T)(object)(ushort)raw;
                case TypeCode.UInt32: return (T)(object)(uint)raw;
                case TypeCode.Int32: return (T)(object)(int)raw;
                default: return (T)Convert.ChangeType(raw, typeof(T));
            }
        }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{
    public enum LedMode
    {
        OnAboveMinAmpl = 6
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts
{
    public enum DisplayCodes
    {
        OK = 0,
        EEPROM_ERROR = 1,
        RotateMagnetConnected = 2
    }
}
