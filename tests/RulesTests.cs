/*
 * Unit checks of three rules inside the preadjustment steps: when a step's sequence summary aborts
 * the run, how the amplitude step picks its level from a sweep of time-of-flight means, and how a
 * meter control turns time of flight into temperature through a lookup table. The private members
 * are reached by reflection, so their names and parameter order are tied to these tests, and a
 * rename breaks the tests at run time rather than at compile time. Controls are created through
 * the shared Bench fixture that the collection injects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CordonelPreadjustmentUi.Processes.Actions;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using PreAdjustmentControl;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    /// <summary>
    /// Joining the Bench collection gives the constructor the shared Bench instance and keeps these
    /// tests from running in parallel with the other classes in that collection.
    /// </summary>
    [Collection("Bench")]
    public class RulesTests
    {
        private readonly Bench _bench;

        public RulesTests(Bench bench)
        {
            _bench = bench;
        }

        [Fact]
        public void TheSequenceSummaryAbortsOnlyWhenNoMeterIsLeft()
        {
            // The constructor argument is the slot number that later appears in the log lines,
            // such as "Meter 2" and "Thermometer 10".
            var ctls = new List<MeterStateControl> { _bench.OnUi(() => new MeterStateControl(2)), _bench.OnUi(() => new MeterStateControl(3)) };
            var temps = new List<MeterStateControl> { _bench.OnUi(() => new MeterStateControl(1)), _bench.OnUi(() => new MeterStateControl(10)) };
            var pp = new ProcessProgress { Setting = PreAdjustmentSettingsContainer.DefaultSettings() };
            var log = new List<string>();
            var forced = 0;
            pp.OnDebugMessageChanged += (s, e) => log.Add(e.Value);
            pp.OnForceFailedMessage += (s, e) => forced++;
            // The summary works only from the progress object and the two control lists set here;
            // the step itself is never run.
            var step = new PrepareTestProcess("Step", StatusPanelItems.PrepareTest, "", "", 1)
            {
                CurrentProcessProgress = pp, MeterStateCtls = ctls, TempMeterStateCtls = temps
            };

            // First pass: no control is checked yet, so none counts as enabled and the summary
            // aborts with the "No device enabled" line.
            step.GetSequenceResult("Step sequence");
            Assert.True(pp.Aborted);
            Assert.Contains("\tAPPLICATION:\t\t No device enabled", log);

            // Second pass: all four controls are checked, and one meter and one thermometer are
            // failed, which leaves one of each. The run goes on, and each control gets a failed or
            // a successful line; note the double space after "at".
            ctls.Concat(temps).ToList().ForEach(c => c.SetChecked(true));
            ctls[0].Failed = temps[0].Failed = true;
            step.GetSequenceResult("Step sequence");
            Assert.False(pp.Aborted);
            Assert.Contains(log, l => l.StartsWith("Step sequence failed at  Meter 2"));
            Assert.Contains(log, l => l.StartsWith("Step sequence successful at  Meter 3"));
            Assert.Contains(log, l => l.StartsWith("Step sequence failed at  Thermometer 1"));
            Assert.Contains(log, l => l.StartsWith("Step sequence successful at  Thermometer 10"));

            // Third pass: once the last meter has failed, the run aborts even though thermometer
            // 10 is still good, and the force-failed event is raised exactly once.
            ctls[1].Failed = true;
            step.GetSequenceResult("Step sequence");
            Assert.True(pp.Aborted);
            Assert.Equal(1, forced);
        }

        /// <summary>
        /// Reflection copies ref and out values back into the argument array, which is how index 5
        /// comes to hold the chosen level. Index 0 is then overwritten with the method's bool
        /// result, so callers read index 0 and index 5.
        /// </summary>
        private static object[] OptimalPoint(PreAdjustmentSettingsContainer setting, params double[] tofMeans)
        {
            var step = new AmplitudeTestProcess("AmplitudeTest", StatusPanelItems.AmplitudeTest, "", "", 1);
            var args = new object[] { new ProcessProgress { Setting = setting }, 2, tofMeans.ToList(), 0d, 0d, 0 };
            args[0] = (bool)typeof(AmplitudeTestProcess).GetMethod("CalculateOptimalPoint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(step, args);
            return args;
        }

        [Fact]
        public void TheOptimalLevelIsTheOneFarthestFromTheTimeOfFlightJumps()
        {
            // The sweep starts at 8, below the searched levels 10 to 14.
            var found = OptimalPoint(new PreAdjustmentSettingsContainer(ampTestFirstHitLevelPropMin: 10, ampTestFirstHitLevelPropMax: 14, ampTestPercentageStart: 8, ampTestTriggerValue: 0.5),
                9, 9.5, 10, 10.1, 10.2, 11, 11.1);
            // If level 8 plus the index is read as the level, the means rise by 0.8 from level 12
            // to 13 and by the 0.5 trigger just below level 10, so level 11 lies farthest from
            // both. A false result means a level was found.
            Assert.False((bool)found[0]);
            Assert.Equal(11, found[5]);

            var plateau = OptimalPoint(new PreAdjustmentSettingsContainer(ampTestFirstHitLevelPropMin: 10, ampTestFirstHitLevelPropMax: 16, ampTestPercentageStart: 10, ampTestTriggerValue: 0.5),
                45, 46, 46, 46, 46, 46, 47);
            // The means jump by 1 at 10→11 and at 15→16, so level 13, the middle of the flat run,
            // is chosen.
            Assert.Equal(13, plateau[5]);

            // When only levels 10 and 11 are swept, no level lies inside the range, so the result
            // is true and the level stays 0.
            var noInnerLevel = OptimalPoint(new PreAdjustmentSettingsContainer(ampTestFirstHitLevelPropMin: 10, ampTestFirstHitLevelPropMax: 11, ampTestPercentageStart: 10), 45, 46);
            Assert.True((bool)noInnerLevel[0]);
            Assert.Equal(0, noInnerLevel[5]);
        }

        [Fact]
        public void TheLutTurnsTimeOfFlightIntoTemperature()
        {
            // interPol is private and static, so it is invoked with a null target.
            var interpolate = typeof(MeterStateControl).GetMethod("interPol", BindingFlags.NonPublic | BindingFlags.Static);
            // The table has two points: 50 µs maps to 10 °C and 49 µs maps to 30 °C.
            var lut = new List<Tuple<double, double>> { Tuple.Create(5.0e-5, 10.0), Tuple.Create(4.9e-5, 30.0) };
            decimal At(List<Tuple<double, double>> points, double tof) => (decimal)interpolate.Invoke(null, new object[] { points, tof });

            // 4.95e-5 lies midway between the two points, so linear interpolation gives 20.
            Assert.Equal(20.0, (double)At(lut, 4.95e-5), 6);
            // A time of flight outside the table gives 1, and an empty table gives 2. These are
            // fixed results, not temperatures.
            Assert.Equal(1, At(lut, 5.1e-5));
            // A value exactly on a table point returns that point's temperature.
            Assert.Equal(10, At(lut, 5.0e-5));
            Assert.Equal(2, At(new List<Tuple<double, double>>(), 4.95e-5));
        }
    }
}
