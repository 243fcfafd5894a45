// Stand-in for the maker's Genesis meter driver: the bench data file that says what each simulated
// meter is and what it streams. Its path is the setting BenchDataFile (App.config); without it,
// bench.json beside the program.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.ReadData
{
    public class BenchData
    {
        public string DefaultPassword { get; set; }
        public int RecordIntervalMs { get; set; } = 20;
        /// <summary>Registers and channels every meter has, unless its slot says otherwise.</summary>
        public Dictionary<string, long> Registers { get; set; } = new Dictionary<string, long>();
        public Dictionary<int, BenchChannel> Channels { get; set; } = new Dictionary<int, BenchChannel>();
        public Dictionary<int, BenchSlot> Slots { get; set; } = new Dictionary<int, BenchSlot>();

        public static string FilePath =>
            ConfigurationManager.AppSettings["BenchDataFile"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bench.json");

        public static BenchData Load() => JsonConvert.DeserializeObject<BenchData>(File.ReadAllText(FilePath));

        public BenchSlot GetSlot(int slot)
        {
            var data = Slots.TryGetValue(slot, out var found) ? found : new BenchSlot();
            foreach (var register in Registers.Where(r => !data.Registers.ContainsKey(r.Key)))
            {
                data.Registers[register.Key] = register.Value;
            }
            foreach (var channel in Channels.Where(c => !data.Channels.ContainsKey(c.Key)))
            {
                data.Channels[channel.Key] = channel.Value;
            }
            return data;
        }
    }

    public class BenchSlot
    {
        public bool Present { get; set; }
        public string PcbId { get; set; }
        public string Password { get; set; }
        public Dictionary<string, long> Registers { get; set; } = new Dictionary<string, long>();
        public int PressureMeasure { get; set; }
        public Dictionary<int, BenchChannel> Channels { get; set; } = new Dictionary<int, BenchChannel>();
    }

    public class BenchChannel
    {
        /// <summary>Total time of flight in s over the channel's FirstHitPercentN register value.</summary>
        public SortedDictionary<int, double> TotalTimeOfFlightS { get; set; } = new SortedDictionary<int, double>();
        public double DeltaTimeOfFlightS { get; set; }
        public double AmplitudeUpV { get; set; }
        public double AmplitudeDownV { get; set; }
        public double TemperatureDegC { get; set; }
        /// <summary>How many of every 100 records are invalid.</summary>
        public int InvalidPercent { get; set; }

        /// <summary>Linear between the table's points, flat beyond its ends.</summary>
        public double TotalTimeOfFlightAt(int firstHitPercent)
        {
            if (TotalTimeOfFlightS.Count == 0) return 0;
            var below = TotalTimeOfFlightS.Where(p => p.Key <= firstHitPercent).ToList();
            var above = TotalTimeOfFlightS.Where(p => p.Key >= firstHitPercent).ToList();
            if (below.Count == 0) return above.First().Value;
            if (above.Count == 0) return below.Last().Value;
            var lower = below.Last();
            var upper = above.First();
            return upper.Key == lower.Key
                ? lower.Value
                : lower.Value + (upper.Value - lower.Value) * (firstHitPercent - lower.Key) / (upper.Key - lower.Key);
        }
    }
}
