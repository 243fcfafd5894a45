// Stand-in for the maker's Jaltelio.Common.CommonCore library: the bench's web service addresses,
// read from the program's settings (App.config). BenchServiceBaseUrl defaults to the service
// stand-in on this machine (stubs/bench_service.py).
using System.Configuration;

namespace Jaltelio.Common.CommonCore.Configuration
{
    public static class ServiceUrls
    {
        private static string Setting(string key, string path) =>
            ConfigurationManager.AppSettings[key] ?? (ConfigurationManager.AppSettings["BenchServiceBaseUrl"] ?? "http://127.0.0.1:8765/") + path;

        public static string RegisterWatchServiceUrl() => Setting("RegisterWatchServiceUrl", "RegisterWatch/");

        public static string GenesisFinalCheckServiceUrl() => Setting("GenesisFinalCheckServiceUrl", "GenesisFinalCheck/");

        public static string PostGenesisCalibrationResultUrl() => Setting("PostGenesisCalibrationResultUrl", "GenesisCalibrationResult");

        public static string GetPressureSensorSpecificationURL => Setting("GetPressureSensorSpecificationURL", "PressureSensor/Specification");

        public static string PostPressureSensorResultURL => Setting("PostPressureSensorResultURL", "PressureSensor/Result");
    }
}
