/*
 * Exercises MainForm as an operator would, on the shared Bench fixture. Each test builds the form
 * on the UI thread from a settings file under tests/data and clicks buttons found by their
 * caption. It waits for dialogs by polling Application.OpenForms for their title, then checks
 * registers, slot logs or panel colours once a run ends. Every touch of a control goes through
 * Bench.OnUi, because the controls belong to the UI thread's message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    /// <summary>
    /// MainForm shown and worked from its buttons and boxes, as the operator does.
    /// </summary>
    [Collection("Bench")]
    public class MainFormTests
    {
        /// <summary>
        /// One Bench instance is shared by every class in the "Bench" collection, and xUnit passes
        /// it in through the constructor.
        /// </summary>
        private readonly Bench _bench;

        public MainFormTests(Bench bench)
        {
            _bench = bench;
        }

        /// <summary>
        /// The form is built and shown through OnUi so that its controls are created on the thread
        /// that runs the message loop.
        /// </summary>
        private MainForm Show(string settings) => _bench.OnUi(() =>
        {
            var form = new MainForm(Path.Combine(Bench.Root, "tests", "data", settings));
            form.Show();
            return form;
        });

        /// <summary>
        /// Polls every 100 ms up to 1200 times, about two minutes, for a shown form with exactly
        /// this caption. A form that exists but is not yet visible is not matched. On timeout it
        /// throws with the title as the message.
        /// </summary>
        private Form WaitForBox(string title)
        {
            for (var i = 0; i < 1200; i++)
            {
                var box = _bench.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible));
                if (box != null) return box;
                Thread.Sleep(100);
            }
            throw new TimeoutException(title);
        }

        /// <summary>
        /// Depth-first search: the direct children are checked first, then each child's subtree in
        /// order. It returns null when no button has the text, so Click would then fail with a
        /// NullReferenceException.
        /// </summary>
        private static Button FindButton(Control parent, string text) =>
            parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text) ?? parent.Controls.Cast<Control>().Select(c => FindButton(c, text)).FirstOrDefault(b => b != null);

        /// <summary>
        /// The true return only satisfies OnUi, which takes a Func&lt;T&gt;.
        /// </summary>
        private void Click(Control parent, string button) => _bench.OnUi(() =>
        {
            FindButton(parent, button).PerformClick();
            return true;
        });

        /// <summary>
        /// A run counts as finished once Start is enabled again. After about two minutes it returns
        /// without throwing, so a hung run shows up only as failing assertions afterwards.
        /// </summary>
        private void WaitForTheEnd(MainForm form)
        {
            for (var i = 0; i < 1200 && !_bench.OnUi(() => FindButton(form, "Start").Enabled); i++) Thread.Sleep(100);
        }

        [Fact]
        public void OnePathTemperatureCalibrationWaitsForTheOperatorsConfirm()
        {
            var form = Show("one-path-manual.json");
            // Controls are keyed by slot number, so slot[2] is the control for slot 2, not the
            // third control.
            var slot = form.MeterCtls.ToDictionary(c => c.Slot);
            Click(form, "Start");
            Click(WaitForBox("Flush"), "Flush done");
            Click(WaitForBox("Bench temperature °C"), "OK");
            var prompt = WaitForBox("Temperature");
            // Holding the prompt open for 1.5 s shows that no temperature check starts before
            // Confirm is clicked.
            Thread.Sleep(1500);
            Assert.DoesNotContain("Temperature check", slot[2].GetLog());

            _bench.OnUi(() => slot[2].Controls.Find("nUD_TempField_Celsius", true).Cast<NumericUpDown>().Single().Value = 20);
            _bench.OnUi(() => slot[3].Controls.Find("nUD_TempField_Celsius", true).Cast<NumericUpDown>().Single().Value = 22);
            Click(prompt, "Confirm");
            WaitForTheEnd(form);

            Assert.True(prompt.IsDisposed);
            // 20 °C typed for slot 2 is expected in ToFTempCalibrate as 20 × 4096 = 81920.
            Assert.Equal(20 * 4096, RegisterConverter.ByteArrayToValue<int>(slot[2].Meter.ReadRegister(Register.Genesisflow.ToFTempCalibrate)));
            Assert.Contains("Temperature check OK", slot[2].GetLog());
            Assert.Contains("Temperature check failed", slot[3].GetLog());
            // Slot 7's field is left untouched, and it logs the "default" form of the failure
            // rather than a comparison result.
            Assert.Contains("Temperature check failed - default", slot[7].GetLog());
            _bench.OnUi(() => { form.Close(); return true; });
        }

        [Fact]
        public void AMultiPathRunWithoutThermometersTakesTheBenchTemperature()
        {
            var form = Show("bench-temperature.json");
            Click(form, "Start");
            Click(WaitForBox("Flush"), "Flush done");
            Click(WaitForBox("Bench temperature °C"), "OK");
            WaitForTheEnd(form);

            // The bench temperature dialog is accepted unchanged, and the register must still hold
            // 81920, that is 20 × 4096.
            Assert.Equal(20 * 4096, RegisterConverter.ByteArrayToValue<int>(form.MeterCtls[0].Meter.ReadRegister(Register.Genesisflow.ToFTempCalibrate)));
            Assert.Contains("Temperature check OK", form.MeterCtls[0].GetLog());
            _bench.OnUi(() => { form.Close(); return true; });
        }

        [Fact]
        public void AfterStopNoSlotShowsAsPassed()
        {
            var form = Show("one-path-manual.json");
            Click(form, "Start");
            var flush = WaitForBox("Flush");
            // Stop is pressed while the Flush dialog is still open. The dialog is clicked
            // afterwards, once the assertion has run, to release it.
            Click(form, "Stop");
            WaitForTheEnd(form);

            Assert.All(form.MeterCtls, c => Assert.NotEqual(Color.LightGreen, _bench.OnUi(() => c.Controls.Find("p_ZeroFlowCal_Meter", true).Single().BackColor)));
            Click(flush, "Flush done");
            _bench.OnUi(() => { form.Close(); return true; });
        }

        [Fact]
        public void TheDetailsBoxClosesOnItsButton()
        {
            var form = Show("one-path-manual.json");
            _bench.OnUi(() =>
            {
                // The details request is raised directly on the first control; its dialog caption
                // carries the slot number 2 from this settings file.
                form.MeterCtls[0].OnRequestDetails(form.MeterCtls[0], EventArgs.Empty);
                return true;
            });

            var box = WaitForBox("METER 2");
            Click(box, "Ok");

            Assert.True(box.IsDisposed);
            _bench.OnUi(() => { form.Close(); return true; });
        }
    }
}
