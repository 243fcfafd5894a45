/*
 * Shows one meter slot as a small panel with a caption, id labels, a temperature input and an
 * enable box, and watches the meter's temperature while a watch is running. StartTempWatch picks a
 * temperature mode and, for CalcTof, loads a time-of-flight-to-temperature table from a web
 * service. While the control is enabled and a watch is running, each tick of the 5-second timWatch
 * timer runs RunWatchActions on a background task. Each reading updates a running minimum and
 * maximum, is checked against the limits from SetWatcher, and is written into the input, which
 * raises OnTempretureChangedHandler. A failed check sets Failed, raises OnWatcherFailed and makes
 * the panel blink; the Update helpers move control changes onto the UI thread, and Log writes to a
 * locked buffer and to the meter's log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jaltelio.Common.CommonCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi
{
    public partial class MeterStateControl : UserControl
    {
        /// <summary>
        /// Row of the JSON list returned by the GetLut request; only AvgTof and RefTempC are read
        /// here, as the pairs of TempFromTofLUT.
        /// </summary>
        public class CordonelTempLut
        {
            public int Id { get; set; }
            public int PcbId { get; set; }
            public double RefTempC { get; set; }
            public double AvgTof { get; set; }
            public bool Active { get; set; }
        }

        /// <summary>
        /// Raised with the click's EventArgs when the meter picture is clicked.
        /// </summary>
        public EventHandler OnRequestDetails;
        /// <summary>
        /// Raised on every change of the temperature input, whether the user typed it or
        /// SetTemperature wrote it, so watcher readings raise it too.
        /// </summary>
        public EventHandler<global::CordonelPreadjustmentUi.Processes.Itinerary.EventArgsDecimal> OnTempretureChangedHandler;

        #region TMP WATCHER
        /// <summary>
        /// Lowest and highest readings seen by RunWatchActions. They start null and the shown code
        /// only widens them, so the checks cover every reading since the control was created.
        /// </summary>
        private decimal? minTemp;
        private decimal? maxTemp;
        private decimal? currentTemp;
        private decimal? watcherMinTemp;
        private decimal? watcherMaxTemp;
        private decimal? watcherMaxDeviation;
        public EventHandler OnWatcherFailed;
        /// <summary>
        /// A limit left null is skipped by the checks in RunWatchActions. Example: with
        /// MaxDeviation 1.5, readings spanning 24.5 to 26.1 °C fail the watch even if each one
        /// stays inside MinTemp and MaxTemp.
        /// </summary>
        public void SetWatcher(decimal? MinTemp, decimal? MaxTemp, decimal? MaxDeviation)
        {
            watcherMinTemp = MinTemp;
            watcherMaxTemp = MaxTemp;
            watcherMaxDeviation = MaxDeviation;
        }

        private int WatcherInvervalS = 2;

        /// <summary>
        /// Only set to true in the shown code; once set, timWatch_Tick makes the panel blink on
        /// every tick.
        /// </summary>
        private bool watcherFailed = false;
        #endregion

        /// <summary>
        /// The Text parameter hides Control.Text and only sets the caption label; Slot is -1 for
        /// controls built this way. IsEnabled copies the checkbox's design-time state, which the
        /// designer leaves unchecked, so it starts false.
        /// </summary>
        public MeterStateControl(string Text)
        {
            InitializeComponent();
            this.IsEnabled = cB_ZeroFlowCal_EnableMeter.Checked;
            Failed = false;
            this.setImage(Properties.Resources.NormalImage);
            Slot = -1;
            setSerialNumbersVisible(false);
            setTempinputVisible(false);
            // Forwards each value change to changedTempreture.
            nUD_TempField_Celsius.ValueChanged += ((object sender, EventArgs args) =>
            {
                if (sender is NumericUpDown)
                {
                    changedTempreture(((NumericUpDown)sender).Value);
                }
            });
            this.l_ZeroFlowCal_Meter.Text = Text;
        }

        /// <summary>
        /// Same setup as the text constructor, but the caption reads "METER " followed by the slot,
        /// e.g. "METER 3" for slot 3.
        /// </summary>
        public MeterStateControl(int slot)
        {
            InitializeComponent();
            this.IsEnabled = cB_ZeroFlowCal_EnableMeter.Checked;
            Failed = false;
            this.setImage(Properties.Resources.NormalImage);
            Slot = slot;
            setSerialNumbersVisible(false);
            setTempinputVisible(false);
            nUD_TempField_Celsius.ValueChanged += ((object sender, EventArgs args) =>
            {
                if (sender is NumericUpDown)
                {
                    changedTempreture(((NumericUpDown)sender).Value);
                }
            });
            this.l_ZeroFlowCal_Meter.Text = string.Format("METER {0}", slot);
        }

        /// <summary>
        /// Holds every Log message under a lock, because Log is called both from the UI thread and
        /// from the background task started by timWatch_Tick.
        /// </summary>
        private StringBuilder logSb = new StringBuilder();
        private string idText = "";
        private string srn = "";
        /// <summary>
        /// Set by StartTempWatch and cleared by StopTempWatch; timWatch_Tick only starts readings
        /// while this flag and IsEnabled are both true.
        /// </summary>
        private bool watchActiv = false;

        /// <summary>
        /// Watchdog failed so the ctl turns into red.
        /// </summary>
        private void watcherIsFailed()
        {
            // Raised on each failed check, so one reading can raise it up to three times. Because
            // the stored extremes only widen, it is raised again on later ticks. It runs on the
            // background task's thread.
            this.OnWatcherFailed?.Invoke(this, EventArgs.Empty);
            this.watcherFailed = true;
            this.Failed = true;
        }

        /// <summary>
        /// Runs on a thread-pool task started by timWatch_Tick. It copies Meter.CurrentRecords with
        /// ToList, derives one temperature, updates the extremes, checks the limits and writes the
        /// value into the input. Any exception is caught and logged as "temp NA", including the one
        /// thrown when Meter is null.
        /// </summary>
        private void RunWatchActions()
        {
            try
            {
                var cRecords = Meter.CurrentRecords.ToList();
                this.Log($"cRecords.Count={cRecords.Count}");
                if (cRecords != null && cRecords.Any())
                {
                    decimal temperature = 0;

                    if (MeterTempMode == TempMode.CalcTof)
                    {
                        var total = 0.0;
                        var tofCount = 0;
                        // Only channel 2 records go into the average; each one's Tof is logged and
                        // scaled by 1000 before it is summed.
                        foreach (var item in cRecords.Where(c => c.Channel == 2))
                        {
                            Log("TotalTimeOfFlightS;" + (item.TotalTimeOfFlightS * 1000).ToString());
                            Log($"RAWTEMP;{interPol(TempFromTofLUT, item.TotalTimeOfFlightS * 1000)}");
                            total += (item.TotalTimeOfFlightS * 1000);
                            tofCount++;
                        }
                        // Tof values were summed in thousandths, so dividing by 1000 returns the
                        // average to the unit of TotalTimeOfFlightS. With no channel 2 record
                        // tofCount is 0, the result is NaN, and interPol returns 1.
                        var avgTof = ((total / tofCount) / 1000);
                        Log($"avgTof;{avgTof}({total}/{tofCount})");
                        temperature = interPol(TempFromTofLUT, avgTof);
                        // Clearing after the copy means each CalcTof tick averages only the
                        // records that arrived since the previous tick.
                        Meter.CurrentRecords.Clear();
                        // 1 and 2 are interPol's marks for a time of flight outside the table and
                        // for a failed lookup; the catch below logs "temp NA".
                        if (temperature == 1 || temperature == 2)
                            throw new InvalidOperationException("no temperature in the LUT for " + avgTof);
                    }
                    else
                    {
                        // Every mode other than CalcTof, Hand included, uses the newest record's
                        // TemperatureDegC and leaves CurrentRecords as it is.
                        temperature = (decimal)cRecords.Last().TemperatureDegC;
                    }

                    currentTemp = temperature;
                    Log($"{DateTime.UtcNow};currentTemp;{currentTemp};°C");
                    // The first reading sets both extremes; later readings can only push them
                    // outward.
                    if (minTemp == null || currentTemp < minTemp)
                        minTemp = currentTemp;

                    if (maxTemp == null || currentTemp > maxTemp)
                        maxTemp = currentTemp;

                    // The checks compare the stored extremes, not the current reading. After one
                    // reading of 51, a later 25 still fails a maximum of 50.
                    if (watcherMinTemp != null && minTemp < watcherMinTemp)
                        watcherIsFailed();

                    if (watcherMaxTemp != null && maxTemp > watcherMaxTemp)
                        watcherIsFailed();

                    // Both extremes are non-null here, because the lines above set them from a
                    // non-null reading.
                    if (watcherMaxDeviation != null && Math.Abs(maxTemp.Value - minTemp.Value) > watcherMaxDeviation.Value)
                        watcherIsFailed();

                    // The control's Maximum is 50 and its Minimum 0, so a reading outside 0..50
                    // throws here, after the limit checks. The catch below then logs "temp NA".
                    // Passing false keeps a hidden input hidden. Setting Value also raises
                    // OnTempretureChangedHandler.
                    this.SetTemperature(currentTemp.Value, false);
                }
                else
                {
                    this.Log("temp  NA");
                }
            }
            catch (Exception e)
            {
                this.Log("temp  NA - " + e.Message);
            }
        }

        /// <summary>
        /// Interpolates linearly over a table sorted by rising temperature whose Tof falls as
        /// temperature rises, so x must lie between the first (largest) and last (smallest) Tof.
        /// Returns 1 when x is outside that range and 2 when a step throws. Examples of a throw: an
        /// empty table fails at points[0], and a single-entry table finds no bracket, so 0/0 gives
        /// NaN and the decimal cast fails. Example: points (10.0, 20) and (9.0, 30) with x 9.5 give
        /// (30 − 20) / (9 − 10) × (9.5 − 10) + 20 = 25.
        /// </summary>
        private static decimal interPol(List<Tuple<double, double>> points, double x)
        {
            double x1 = 0;
            double y1 = 0;

            double x2 = 0;
            double y2 = 0;

            try
            {
                if (x <= points[0].Item1 && x >= points.Last().Item1)
                {
                    int i = 0;
                    foreach (var item in points)
                    {
                        // Finds the first entry after the first whose Tof is at or below x,
                        // bracketing x with the entry before it.
                        if (i > 0 && points[i].Item1 <= x)
                        {
                            x1 = points[i - 1].Item1;
                            y1 = points[i - 1].Item2;
                            x2 = points[i].Item1;
                            y2 = points[i].Item2;

                            break;
                        }
                        i++;
                    }

                    return (decimal)((y2 - y1) / (x2 - x1) * (x - x1) + y1);
                }
                else
                {
                    return 1;
                }
                
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Chooses how RunWatchActions gets a temperature. CalcTof interpolates channel 2 time of
        /// flight through the LUT; every other value reads the record's own temperature.
        /// </summary>
        public enum TempMode
        {
            Hand,
            Meter,
            CalcTof
        }
        #region Set To Form
        public void setImage(Bitmap img)
        {
            this.pB_Meter.Image = img;
        }
        public bool EnableOpening { get; internal set; }
        public bool IsEnabled { get; internal set; }
        public bool IsDisabeldForRetry { get; private set; }
        /// <summary>
        /// SetUi reads Ok together with Failed and SetToUnknownStatus to pick the panel colour.
        /// </summary>
        public bool Ok { get; internal set; }
        public bool SetToUnknownStatus { get; internal set; }
        public int Slot { get; internal set; }
        public global::CordonelPreadjustmentUi.ZeroFlowGenesisMeter Meter { get; internal set; }
        public bool LoginFailed { get; internal set; }
        public string OverridePassword { get; internal set; }
        /// <summary>
        /// Returns the value shown in the input, whether the user typed it or SetTemperature wrote
        /// it.
        /// </summary>
        internal decimal GetTemperature()
        {
            return this.nUD_TempField_Celsius.Value;
        }

        public bool Failed { get; internal set; }

        /// <summary>
        /// Visibility follows this value alone: setting an empty Id hides both id labels, even when
        /// Srn is set.
        /// </summary>
        public string Id
        {
            get
            {
                return idText;
            }
            internal set
            {
                idText = value;
                this.UpdateLbl(l_PcbId, idText);
                setSerialNumbersVisible(!String.IsNullOrEmpty(idText));
            }
        }
        public string Srn
        {
            get
            {
                return srn;
            }
            internal set
            {
                srn = value;
                this.UpdateLbl(L_Srnr, srn);
                // As with Id, an empty Srn hides both labels, even when Id is set.
                setSerialNumbersVisible(!String.IsNullOrEmpty(Srn));
            }
        }

        public string OverridePcbId { get; internal set; }

        /// <summary>
        /// The labels are shown only if IsEnabled is true when this runs. Ticking the box later
        /// does not show them until Id or Srn is set again.
        /// </summary>
        private void setSerialNumbersVisible(bool vis)
        {
            if (vis && IsEnabled == false)
            {
                vis = false;
            }
            UpdateVisControl(l_PcbId, vis);
            UpdateVisControl(L_Srnr, vis);
        }
        /// <summary>
        /// Through UpdateEnableControl, showing the input also makes it editable, and hiding it
        /// also makes it read-only and disabled.
        /// </summary>
        private void setTempinputVisible(bool vis)
        {
            UpdateVisControl(l_TempField_Celsius, vis);
            UpdateVisControl(nUD_TempField_Celsius, vis);
            UpdateEnableControl(nUD_TempField_Celsius, vis);
        }

        /// <summary>
        /// Only clears the flag. A task already started by timWatch_Tick still finishes its
        /// reading, and the LUT and extremes are kept.
        /// </summary>
        internal void StopTempWatch()
        {
            this.watchActiv = false;
        }

        public TempMode MeterTempMode;
        List<Tuple<double, double>> TempFromTofLUT;

        /// <summary>
        /// Meter must be set, because its WriteLog is the first call; an exception there goes to
        /// the outer catch, which logs it and leaves the watch off. For CalcTof the PCB id is
        /// OverridePcbId when that is non-null, otherwise the one read from the meter.
        /// </summary>
        internal void StartTempWatch(TempMode tempMode = TempMode.Hand)
        {
            
            try
            {
                Meter.WriteLog($"StartTempWatch with {tempMode}");
                Meter.logAmpTest = true;
                if (tempMode == TempMode.CalcTof)
                {
                    TempFromTofLUT = new List<Tuple<double, double>>();
                    var pcbId = "";

                    if (this.OverridePcbId != null)
                    {
                        pcbId = this.OverridePcbId;
                    }
                    else
                    {
                        pcbId = Meter.GetPcbId();
                    }

                    // If login, the register writes or the LUT fetch fails, the table stays empty.
                    // The watch below still starts in CalcTof mode, and each tick logs "temp NA".
                    try
                    {
                        // The meter is logged in and three registers are written before the LUT is
                        // fetched, so a failure in any of them skips the fetch.
                        Meter.Login();
                        Meter.WriteRegister(Register.Genesisflow.TriggerIdle, 0);
                        Meter.WriteRegister(Register.Genesisflow.LedMode, 6);
                        Meter.WriteRegister(Register.Genesisflow.SampleRate, 10);

                        // The base URL comes from the MeterProcessStateUrl app setting, and the
                        // PCB id is added as a query parameter.
                        var json = Jaltelio.Common.Logic.SoftwareAccessHelper.LocalWebRequest.GetRequest($"{System.Configuration.ConfigurationManager.AppSettings["MeterProcessStateUrl"]}api/TempFlange/GetLut?PcbId={pcbId}", 50000, null, false);

                        List<CordonelTempLut> lutResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CordonelTempLut>>(json);

                        TempFromTofLUT = new List<Tuple<double, double>>();

                        // Entries are sorted by ascending RefTempC and stored as (AvgTof,
                        // RefTempC), the order and pairing interPol expects. A null
                        // deserialization result throws here and goes to the catch below.
                        foreach (var item in lutResult.OrderBy(entry => entry.RefTempC))
                        {
                            TempFromTofLUT.Add(new Tuple<double, double>(item.AvgTof, item.RefTempC));
                        }

                        var lutText = new StringBuilder();

                        foreach (var item in TempFromTofLUT)
                        {
                            lutText.Append("Tof:");
                            lutText.Append(item.Item1);
                            lutText.Append("=Temp:");
                            lutText.Append(item.Item2);
                            lutText.Append(",");
                        }
                        Meter.WriteLog($"Load LUT {lutText.ToString()} for meter {pcbId}");
                    }
                    catch (Exception e)
                    {
                        Meter.WriteLog($"StartTempWatch with LUT  faild for meter {pcbId} with ex{e.Message}");
                    }
                }

                // Reached in every mode once the first log call has succeeded, even if the LUT
                // stayed empty.
                this.watchActiv = true;
                MeterTempMode = tempMode;
            }
            catch (Exception ex)
            {
                Log("StartTempWatch" + ex.Message);
            }
        }

        private void WatchTmrOnTick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// True makes the input read-only and disabled, false enables it; its visibility does not
        /// change.
        /// </summary>
        internal void DisableTemperatureinput(bool disable)
        {
            UpdateEnableControl(this.nUD_TempField_Celsius, !disable);
        }

        /// <summary>
        /// From a non-UI thread the call runs again on the UI thread through Invoke, which blocks
        /// until it is done. With setControls true a hidden input is first shown and enabled. A
        /// value outside the input's 0 to 50 range throws, and any change raises
        /// OnTempretureChangedHandler.
        /// </summary>
        public void SetTemperature(decimal temp, bool setControls = true)
        {
            if (this.nUD_TempField_Celsius.InvokeRequired)
            {
                this.Invoke(new Action<decimal, bool>(SetTemperature), temp, setControls);
            }
            else
            {
                if (setControls)
                {
                    if (!this.nUD_TempField_Celsius.Visible)
                    {
                        setTempinputVisible(true);
                    }
                }

                this.nUD_TempField_Celsius.Value = temp;
            }
        }

        public void changedTempreture(decimal newValue)
        {
            this.OnTempretureChangedHandler?.Invoke(this, new global::CordonelPreadjustmentUi.Processes.Itinerary.EventArgsDecimal(newValue));
        }

        /// <summary>
        /// Each Update helper calls itself again on the UI thread when it is called from another
        /// thread, so the background watch task can use them directly.
        /// </summary>
        private void UpdateLbl(Label lbl, string text)
        {
            if (lbl.InvokeRequired)
            {
                this.Invoke(new Action<Label, string>(UpdateLbl), lbl, text);
            }
            else
                lbl.Text = text;
        }
        private void UpdateVisControl(Control ctl, bool vis)
        {
            if (ctl.InvokeRequired)
            {
                this.Invoke(new Action<Control, bool>(UpdateVisControl), ctl, vis);
            }
            else
                ctl.Visible = vis;
        }
        
        private void UpdateEnableControl(Control ctl, bool enab)
        {
            if (ctl.InvokeRequired)
            {
                this.Invoke(new Action<Control, bool>(UpdateEnableControl), ctl, enab);
            }
            else
            {
                // For a NumericUpDown, ReadOnly follows the enabled state as well.
                if (ctl is NumericUpDown)
                {
                    (ctl as NumericUpDown).ReadOnly = !enab;
                }

                ctl.Enabled = enab;
            }
                
        }

        /// <summary>
        /// The buffer keeps every message for GetLog; the meter log is skipped while Meter is null.
        /// </summary>
        internal void Log(string message)
        {
            lock (this.logSb)
                this.logSb.AppendLine(message);
            this.Meter?.WriteLog(message);
        }

        /// <summary>
        /// Returns all messages so far as one string, read under the same lock that Log uses.
        /// </summary>
        public string GetLog()
        {
            if (this.logSb == null)
                return "";

            lock (this.logSb)
                return logSb.ToString();
        }


        #endregion

        #region Form Events

        /// <summary>
        /// Both user clicks and SetChecked end here. Neither the labels nor the panel colour are
        /// refreshed.
        /// </summary>
        private void cB_ZeroFlowCal_EnableMeter_CheckedChanged(object sender, EventArgs e)
        {
            this.IsEnabled = (sender as CheckBox).Checked;
        }
        #endregion

        /// <summary>
        /// Setting Checked raises CheckedChanged, so this also updates IsEnabled.
        /// </summary>
        internal void SetChecked(bool isChecked)
        {
            if (cB_ZeroFlowCal_EnableMeter.InvokeRequired)
            {
                this.Invoke(new Action<bool>(SetChecked), isChecked);
            }
            else
                cB_ZeroFlowCal_EnableMeter.Checked = isChecked;
        }

        /// <summary>
        /// From another thread it runs again on the UI thread. Colour order: unknown status, or
        /// disabled and not failed, gives Cornsilk; next, Ok and not failed gives light green;
        /// anything else, e.g. enabled but not yet Ok, gives light pink.
        /// </summary>
        internal void SetUi(bool v = false)
        {
            if (p_ZeroFlowCal_Meter.InvokeRequired)
            {
                this.Invoke(new Action<bool>(SetUi), true);
            }
            else
            {
                if (SetToUnknownStatus || (!IsEnabled && !Failed))
                {
                    this.p_ZeroFlowCal_Meter.BackColor = Color.Cornsilk;
                }
                else if (Ok && !Failed)
                {
                    this.p_ZeroFlowCal_Meter.BackColor = Color.LightGreen;
                }
                else
                {
                    this.p_ZeroFlowCal_Meter.BackColor = Color.LightPink;
                }
            }
        }

        private void numericUpDown1_EnabledChanged(object sender, EventArgs e)
        {
        }

        private void timBlink_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///  Runs in the dispatcher thread of the form instance.
        ///  So please don't run long tasks inside the event handler.
        /// </summary>
        private void timWatch_Tick(object sender, EventArgs e)
        {
            try
            {
                // When a watch is running on a disabled control, no reading is taken and each tick
                // only logs a line.
                if (IsEnabled && watchActiv)
                {
                    // The reading runs on a task so the UI thread is not blocked.
                    new Task(() =>
                    {
                        this.RunWatchActions();
                    }).Start();

                    // watcherFailed is read right after the task starts, so a failure found by
                    // this tick's reading usually shows from a later tick. The swap exchanges the
                    // panel colour with failedBackgroundColor on each tick, alternating every 5
                    // seconds between OrangeRed and the previous colour.
                    if (watcherFailed)
                    {
                        Color previousColor = this.p_ZeroFlowCal_Meter.BackColor;
                        this.p_ZeroFlowCal_Meter.BackColor = this.failedBackgroundColor;
                        this.failedBackgroundColor = previousColor;
                    }
                }
                else
                {
                    if (watchActiv)
                    {
                        this.Log("watcher activ but ctl is disabled!");
                    }
                }

            }
            catch (Exception ex)
            {
                this.Log(ex.Message);
            }
        }

        /// <summary>
        /// While the panel blinks, this holds whichever of the two colours is not on the panel.
        /// </summary>
        Color failedBackgroundColor = Color.OrangeRed;

        /// <summary>
        /// Turns IsEnabled off without touching the checkbox and marks the control, so
        /// SetEnableAfterRetry can turn it back on.
        /// </summary>
        internal void SetDisableForRetry()
        {
            this.IsEnabled = false;
            this.IsDisabeldForRetry = true;
        }

        internal void SetEnableAfterRetry()
        {
            // Only controls disabled by SetDisableForRetry are turned back on; one disabled
            // through the checkbox stays off.
            if (IsDisabeldForRetry)
            {
                this.IsEnabled = true;
                this.IsDisabeldForRetry = false;
            }
        }

        internal void EnabeldBoxEnabel(bool enable)
        {
            // Enables or disables the checkbox itself, which decides whether the user can change
            // IsEnabled.
            UpdateEnableControl(cB_ZeroFlowCal_EnableMeter, enable);
        }

        private void pB_Meter_Click(object sender, EventArgs e)
        {
            OnRequestDetails?.Invoke(this, e);
        }

        private void l_TempField_Celsius_Click(object sender, EventArgs e)
        {
            this.Log("Click");
        }
    }
}
