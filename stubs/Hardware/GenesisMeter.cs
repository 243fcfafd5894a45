// Stand-in for the maker's Genesis meter driver (Jaltelio.Common.Hardware.*). It simulates the
// meter on one bench slot from the bench data file (BenchData): ports, login, a register map that
// stores written values, and the streamed calibration records. It computes nothing the
// pre-adjustment steps compute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.Interfaces.Protocols.ProtocolCore.EventArguments;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.EventArguments;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.ReadData;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;

namespace Jaltelio.Common.Hardware.Interfaces.Ports.PortCore
{
    public class PortConfig
    {
    }

    /// <summary>A bench port: it opens only where the bench data file puts a meter.</summary>
    public class SimulatedPort
    {
        private readonly bool _meterPresent;
        private bool _open;

        public SimulatedPort(bool meterPresent)
        {
            _meterPresent = meterPresent;
        }

        public bool IsOpen() => _open;

        public void Open()
        {
            if (!_meterPresent) throw new IOException("No meter answers on this port");
            _open = true;
        }
    }
}

namespace Jaltelio.Common.Hardware.Interfaces.Protocols.ProtocolCore.EventArguments
{
    public class BaseDataEventArgs : EventArgs
    {
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords
{
    public class CalibrationRecord
    {
        public int Channel { get; set; }
        public double TotalTimeOfFlightS { get; set; }
        public double DeltaTimeOfFlightS { get; set; }
        public double AmplitudeUpV { get; set; }
        public double AmplitudeDownV { get; set; }
        public double TemperatureDegC { get; set; }
        public bool IsValid { get; set; }
        public int Validation { get; set; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.EventArguments
{
    public class CalibDataEventArgs : BaseDataEventArgs
    {
        public CalibDataEventArgs(CalibrationRecord record, string rawData)
        {
            CalibChl = record;
            RawData = rawData;
        }

        public CalibrationRecord CalibChl { get; }
        public string RawData { get; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig
{
    public class GenesisConfiguration
    {
        public bool UseRegisterWatchService { get; set; }
        public string RegisterWatchServiceUrl { get; set; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol
{
    public class GenesisStreamingProtocol
    {
        public event EventHandler<BaseDataEventArgs> OnRecordIsDecoded;

        internal void Decoded(BaseDataEventArgs e) => OnRecordIsDecoded?.Invoke(this, e);
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class GenesisMeter
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, byte[]> _registers = new Dictionary<string, byte[]>();
        private BenchSlot _slotData;
        private Timer _streamTimer;
        private long _recordCount;
        private string _lastPassword;

        public GenesisConfiguration Configuration { get; } = new GenesisConfiguration();
        public int Slot { get; private set; }
        public string PcbId { get; private set; }
        public bool IsLoggedOn { get; private set; }
        public string SerialNumber { get; set; }
        public string CurrentActionText { get; set; }
        public SimulatedPort StreamingPort { get; private set; }
        public SimulatedPort RequestPort { get; private set; }
        public GenesisStreamingProtocol StreamingProtocol { get; } = new GenesisStreamingProtocol();

        public void SetupFromConfigFile(int slot, bool ignoreCorruptData)
        {
            SetupGenesisMeter(slot, new PortConfig(), new PortConfig(), ignoreCorruptData);
        }

        public void SetupGenesisMeter(int slot, PortConfig request, PortConfig streaming, bool ignoreCorruptData, string name = "")
        {
            Slot = slot;
            _slotData = BenchData.Load().GetSlot(slot);
            StreamingPort = new SimulatedPort(_slotData.Present);
            RequestPort = new SimulatedPort(_slotData.Present);
            foreach (var register in _slotData.Registers)
            {
                _registers[register.Key] = RegisterConverter.ValueToByteArray(register.Value);
            }
        }

        /// <summary>The stand-in keeps no raw-data log; the records reach the streaming event only.</summary>
        public void LogRawData(bool log)
        {
        }

        public string GetPcbId()
        {
            OpenPorts();
            return _slotData.PcbId;
        }

        public bool Login() => Login(BenchData.Load().DefaultPassword);

        public bool Login(string password)
        {
            _lastPassword = password;
            try
            {
                OpenPorts();
            }
            catch (IOException)
            {
                return IsLoggedOn = false;
            }
            IsLoggedOn = password == _slotData.Password;
            if (IsLoggedOn) PcbId = _slotData.PcbId;
            WriteLog($"Login {(IsLoggedOn ? "successful" : "failed")}");
            return IsLoggedOn;
        }

        public bool ReLogin() => _lastPassword != null && Login(_lastPassword);

        public bool WriteRegister<T>(string register, T value, bool waitForAnswer = true, bool verify = true, int retries = 4)
        {
            if (!IsLoggedOn) return false;
            lock (_sync)
            {
                _registers[register] = RegisterConverter.ValueToByteArray(value);
            }
            return true;
        }

        public byte[] ReadRegister(string register, object readParameter = null, int retries = 4)
        {
            if (!_slotData.Present) throw new IOException("No meter answers on this port");
            if (register == "METROLOGYASST_PressureMeasure")
            {
                return RegisterConverter.ValueToByteArray(_slotData.PressureMeasure);
            }
            lock (_sync)
            {
                if (!_registers.TryGetValue(register, out var value))
                {
                    throw new InvalidOperationException($"Register {register} is unknown to this meter");
                }
                return value;
            }
        }

        public IEnumerable<KeyValuePair<RegisterDescriptor, byte[]>> GetRegistersDic()
        {
            lock (_sync)
            {
                return _registers.Select(r => new KeyValuePair<RegisterDescriptor, byte[]>(new RegisterDescriptor(r.Key), r.Value)).ToList();
            }
        }

        public void SyncStreamingBuffer(SyncMarkRecord mark)
        {
            if (mark == SyncMarkRecord.SM_Sync && _slotData.Present && _streamTimer == null)
            {
                var interval = BenchData.Load().RecordIntervalMs;
                _streamTimer = new Timer(_ => StreamRecords(), null, interval, interval);
            }
            else if (mark == SyncMarkRecord.SM_NoSync && _streamTimer != null)
            {
                _streamTimer.Dispose();
                _streamTimer = null;
            }
        }

        private void StreamRecords()
        {
            var n = Interlocked.Increment(ref _recordCount);
            foreach (var channel in _slotData.Channels.OrderBy(c => c.Key))
            {
                var data = channel.Value;
                var firstHit = ReadFirstHitPercent(channel.Key);
                var valid = n % 100 >= data.InvalidPercent;
                var record = new CalibrationRecord
                {
                    Channel = channel.Key,
                    TotalTimeOfFlightS = data.TotalTimeOfFlightAt(firstHit),
                    DeltaTimeOfFlightS = data.DeltaTimeOfFlightS,
                    AmplitudeUpV = data.AmplitudeUpV,
                    AmplitudeDownV = data.AmplitudeDownV,
                    TemperatureDegC = data.TemperatureDegC,
                    IsValid = valid,
                    Validation = valid ? 0 : 1
                };
                var raw = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6}", record.Channel,
                    record.TotalTimeOfFlightS, record.DeltaTimeOfFlightS, record.AmplitudeUpV, record.AmplitudeDownV, record.TemperatureDegC, record.Validation);
                StreamingProtocol.Decoded(new CalibDataEventArgs(record, raw));
            }
        }

        private int ReadFirstHitPercent(int channel)
        {
            lock (_sync)
            {
                return _registers.TryGetValue("GENESISFLOW_FirstHitPercent" + channel, out var value)
                    ? RegisterConverter.ByteArrayToValue<int>(value)
                    : 0;
            }
        }

        public void SetProcessState(DisplayCodes code) => WriteLog($"Display shows {code}");

        public void PushProgress(string application, string version) => WriteLog($"Progress of {application} {version}");

        public void WriteLog(string text)
        {
            lock (_sync)
            {
                Directory.CreateDirectory("logs");
                File.AppendAllText(Path.Combine("logs", $"Meter_{Slot}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }

        private void OpenPorts()
        {
            if (!RequestPort.IsOpen()) RequestPort.Open();
        }
    }
}
