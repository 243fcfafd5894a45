/*
 * Checks how MainForm loads a settings file and derives its step list. A small JSON file sets the
 * run's values and selects the one-path steps, and a missing file falls back to defaults with the
 * multi-path steps. No bench is needed, so these tests sit outside the Bench collection.
 */
using System.IO;
using System.Linq;
using CordonelPreadjustmentUi.Processes.Actions;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheSettingsFileSetsTheRunAndItsSteps()
        {
            // The file holds only six keys, so the thermometer slots 1 and 10 asserted below come
            // from somewhere other than the file.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"numberOfPaths\": 1, \"meters\": [3], \"meterSize\": \"DN15\", \"tempUseTempFlansh\": true, \"doAmplTest\": false, \"isAutomaticMode\": true}");

            var setting = MainForm.LoadSettings(file, out var automatic);
            var steps = MainForm.Steps(setting).Select(s => s.GetType()).ToList();

            Assert.True(automatic);
            Assert.Equal(new[] { 3 }, setting.Meters);
            Assert.Equal(new[] { 1, 10 }, setting.TempMeters);
            Assert.Equal(MeterSize.DN15, setting.MeterSize);
            Assert.True(setting.GetTempUseTempFlansh());
            // One path selects the SP variants, and with doAmplTest false the list has no
            // amplitude step, leaving eight steps in this order.
            Assert.Equal(new[] { typeof(PrepareTestProcess), typeof(LoginProcess), typeof(SPPreparationProcess), typeof(FlushProcess), typeof(SPOffsetTestProcess),
                typeof(SPTemperatureCalibrationProcess), typeof(PressureTestProcess), typeof(SPCompletionProcess) }, steps);
            // ToString lists the values as Name=Value and includes getter results, here the value
            // set from tempUseTempFlansh.
            Assert.Contains("NumberOfPaths=1", setting.ToString());
            Assert.Contains("GetTempUseTempFlansh()=True", setting.ToString());
        }

        [Fact]
        public void WithoutASettingsFileTheDefaultsRunEveryMultiPathStep()
        {
            // A path that does not exist yields defaults instead of an error: manual mode, de-DE,
            // three paths, and meter slots 2 to 9 from Range(2, 8).
            var setting = MainForm.LoadSettings(Path.Combine(Path.GetTempPath(), "no-such-settings.json"), out var automatic);

            Assert.False(automatic);
            Assert.Equal("de-DE", setting.Culture.Name);
            Assert.Equal(3, setting.NumberOfPaths);
            Assert.Equal(Enumerable.Range(2, 8), setting.Meters);
            Assert.Contains(MainForm.Steps(setting), s => s is AmplitudeTestProcess);
            Assert.Contains(MainForm.Steps(setting), s => s is OffsetTestProcess);
        }
    }
}
