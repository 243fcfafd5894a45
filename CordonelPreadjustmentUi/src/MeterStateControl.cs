/*
 * Shows one meter as a tile and, while a watch runs, samples its temperature on background tasks.
 * StartTempWatch picks the mode and, for CalcTof, loads a table that maps time of flight to
 * temperature. timWatch_Tick then starts RunWatchActions on each tick while IsEnabled and
 * watchActiv are both true. RunWatchActions turns the meter's current records into a temperature,
 * widens the min/max range, and raises OnWatcherFailed when a limit set by SetWatcher is broken.
 * It then writes the value into the numeric field, whose ValueChanged raises
 * OnTempretureChangedHandler. UI writes from worker threads go through Invoke in the Update* and
 * Set* helpers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties;

namespace CordonelPreadjustmentUi
{

    public partial class MeterStateControl : UserControl
    {
        /// <summary>
        /// One row of the lookup table, deserialized from the JSON request in StartTempWatch; only
        /// AvgTof and RefTempC are copied into TempFromTofLUT.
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
        /// RunWatchActions reads the last record's TemperatureDegC for Hand and Meter alike; only
        /// CalcTof converts time of flight through the table.
        /// </summary>
        public enum TempMode
        {
            Hand,
            Meter,
            CalcTof
        }

        /// <summary>
        /// These are public delegate fields rather than events, so a caller that assigns with =
        /// replaces any earlier handler. OnWatcherFailed is invoked from the worker task that runs
        /// RunWatchActions, not on the UI thread.
        /// </summary>
        public EventHandler OnRequestDetails;
        public EventHandler<CordonelPreadjustmentUi.Processes.Itinerary.EventArgsDecimal> OnTempretureChangedHandler;
        public EventHandler OnWatcherFailed;
        /// <summary>
        /// Lowest and highest readings since construction. Nothing here resets them, so once a
        /// watcher limit is crossed, every later reading fails it again.
        /// </summary>
        private decimal? minTemp = null;
        private decimal? maxTemp = null;
        private decimal? currentTemp = null;
        /// <summary>
        /// Limits set by SetWatcher; a null value switches that check off.
        /// </summary>
        private decimal? watcherMinTemp = null;
        private decimal? watcherMaxTemp = null;
        private decimal? watcherMaxDeviation = null;
        private TempMode MeterTempMode = TempMode.Hand;
        /// <summary>
        /// Pairs of (time of flight, temperature). interPol needs the first entry's time of flight
        /// to be the largest and the last entry's to be the smallest.
        /// </summary>
        private List<Tuple<double, double>> TempFromTofLUT;
        int WatcherInvervalS = 2;
        private bool watcherFailed = false;
        /// <summary>
        /// Collects every Log message for GetLog; appends happen under a lock because watch tasks
        /// log from worker threads.
        /// </summary>
        private StringBuilder logSb = new StringBuilder();
        private string idText = "";
        private string srn = "";
        /// <summary>
        /// Set by StartTempWatch and cleared by StopTempWatch; timWatch_Tick starts a reading only
        /// while this flag and IsEnabled are both true.
        /// </summary>
        private bool watchActiv = false;
        /// <summary>
        /// Swap buffer for blinking: on each tick while failed, the panel colour and this field
        /// trade places, so the panel alternates between OrangeRed and its previous colour.
        /// </summary>
        private Color failedBackgroundColor = Color.OrangeRed;

        /// <summary>
        /// Any argument may be null to skip that check. MaxDeviation bounds max minus min over all
        /// readings; for example, readings of 22.0 and 24.5 give 2.5, which fails a limit of 2.
        /// </summary>
        public void SetWatcher(decimal? MinTemp, decimal? MaxTemp, decimal? MaxDeviation)
        {
            watcherMinTemp = MinTemp;
            watcherMaxTemp = MaxTemp;
            watcherMaxDeviation = MaxDeviation;
        }

        public MeterStateControl(string Text)
        {
            InitializeComponent();
            // IsEnabled must mirror the checkbox before setSerialNumbersVisible runs, because that
            // method hides the labels while IsEnabled is false.
            IsEnabled = cB_ZeroFlowCal_EnableMeter.Checked;
            Failed = false;
            setImage(Resources.NormalImage);
            // Slot stays -1 for tiles built from a caption.
            Slot = -1;
            setSerialNumbersVisible(false);
            setTempinputVisible(false);

            // Fires for user edits and for SetTemperature writes alike, passing each new value to
            // OnTempretureChangedHandler; NumericUpDown raises it only when the value actually
            // changes.
            nUD_TempField_Celsius.ValueChanged += (sender, args) =>
            {
                if (sender is NumericUpDown)
                    changedTempreture(((NumericUpDown)sender).Value);
            };
            l_ZeroFlowCal_Meter.Text = Text;
        }
        /// <summary>
        /// Same setup as the caption constructor, but it stores the slot and puts the slot number
        /// in the caption.
        /// </summary>
        public MeterStateControl(int slot)
        {
            InitializeComponent();
            IsEnabled = cB_ZeroFlowCal_EnableMeter.Checked;
            Failed = false;
            setImage(Resources.NormalImage);
            Slot = slot;
            setSerialNumbersVisible(false);
            setTempinputVisible(false);

            nUD_TempField_Celsius.ValueChanged += (sender, args) =>
            {
                if (sender is NumericUpDown)
                    changedTempreture(((NumericUpDown)sender).Value);
            };
            l_ZeroFlowCal_Meter.Text = $"METER {slot}";
        }
        /// <summary>
        /// Notifies first, then sets both flags. This can run up to three times for one reading,
        /// once per exceeded limit.
        /// </summary>
        private void watcherIsFailed()
        {
            OnWatcherFailed?.Invoke(this, EventArgs.Empty);
            watcherFailed = true;
            Failed = true;
        }
        private void RunWatchActions()
        {
            try
            {
                // Any exception here, including a null Meter, lands in the catch below and is only
                // logged as temp NA.
                var cRecords = Meter.CurrentRecords.ToList();
                Log($"cRecords.Count={cRecords.Count}");

                if (cRecords != null && cRecords.Any())
                {
                    decimal tempC = 0;
                    if (MeterTempMode == TempMode.CalcTof)
                    {
                        double sumTofC = 0;
                        int sumTofCUsed = 0;

                        // Only channel 2 records feed the average. If there are none, the sum and
                        // count stay 0, avgTof becomes NaN, interPol returns its out-of-range mark
                        // and the throw below fires.
                        foreach (var item in cRecords.Where(c => c.Channel == 2))
                        {
                            Log("TotalTimeOfFlightS;" + (item.TotalTimeOfFlightS * 1000).ToString());
                            Log($"RAWTEMP;{interPol(TempFromTofLUT, item.TotalTimeOfFlightS * 1000)}");
                            sumTofC = item.TotalTimeOfFlightS * 1000 + sumTofC;
                            sumTofCUsed++;
                        }
                        // Times are scaled by 1000 while summing and scaled back here, so avgTof
                        // is the plain mean of TotalTimeOfFlightS; for example, 0.0101 and 0.0103
                        // give 0.0102.
                        var avgTof = (sumTofC / sumTofCUsed) / 1000;
                        Log($"avgTof;{avgTof}({sumTofC}/{sumTofCUsed})");
                        tempC = interPol(TempFromTofLUT, avgTof);
                        // Records are cleared only in CalcTof mode, so the next CalcTof reading
                        // averages only records added after this point; the other modes leave them
                        // in place.
                        Meter.CurrentRecords.Clear();
                        // 1 is interPol's mark for a time of flight outside the table.
                        if (tempC == 1) throw new InvalidOperationException("no temperature in the LUT for " + avgTof);
                    }
                    else
                        tempC = (decimal)cRecords.Last().TemperatureDegC;

                    currentTemp = tempC;

                    Log($"{DateTime.UtcNow};currentTemp;{currentTemp};°C");
                    // The range only widens: min can only fall and max can only rise.
                    if (!minTemp.HasValue || currentTemp < minTemp.Value)
                    {
                        minTemp = currentTemp;
                    }
                    if (!maxTemp.HasValue || currentTemp > maxTemp.Value)
                    {
                        maxTemp = currentTemp;
                    }

                    // The limit checks test the accumulated range, not this single reading.
                    if (watcherMinTemp != null && minTemp < watcherMinTemp)
                    {
                        watcherIsFailed();
                    }
                    if (watcherMaxTemp != null && maxTemp > watcherMaxTemp)
                    {
                        watcherIsFailed();
                    }
                    if (watcherMaxDeviation != null && Math.Abs(maxTemp.Value - minTemp.Value) > watcherMaxDeviation.Value)
                    {
                        watcherIsFailed();
                    }

                    // With setControls false, the field's visibility is left alone. The call
                    // marshals to the UI thread, where the resulting ValueChanged raises
                    // OnTempretureChangedHandler.
                    SetTemperature(currentTemp.Value, false);
                }
                else
                {
                    Log("temp  NA");
                }
            }
            catch (Exception e)
            {
                Log("temp  NA - " + e.Message);
            }
        }

        /// <summary>
        /// Linear interpolation over points sorted by falling x; an x outside the range from the
        /// last x to the first x returns 1. Otherwise the first entry after index 0 whose x is at
        /// or below the input closes the bracket. Example: with points (10,20), (8,30), (6,40) and
        /// x=7, entry 2 is the first at or below 7, so the result is (10/-2)*(7-8)+30 = 35. An
        /// empty list throws on points[0].
        /// </summary>
        private static decimal interPol(List<Tuple<double, double>> points, double x)
        {
            double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
            int i = 0;
            decimal result;
            if (x <= points[0].Item1 && x >= points.Last().Item1)
            {

                foreach (var item in points)
                {
                    if (i > 0 && points[i].Item1 <= x)
                    {
                        // i = 0 is skipped, so x equal to points[0].Item1 brackets between entries
                        // 0 and 1 instead of indexing points[-1].
                        x1 = points[i - 1].Item1;
                        y1 = points[i - 1].Item2;
                        x2 = points[i].Item1;
                        y2 = points[i].Item2;
                        break;
                    }
                    i++;
                }

                result = (decimal)(((y2 - y1) / (x2 - x1)) * (x - x1) + y1);
            }
            else
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Sets the image directly, without going through Invoke as the Update* helpers do.
        /// </summary>
        public void setImage(Bitmap img)
        {
            pB_Meter.Image = img;
        }

        public bool EnableOpening
        {
            get;
            internal set;
        }

        /// <summary>
        /// Follows the checkbox through its CheckedChanged handler, but SetDisableForRetry and
        /// SetEnableAfterRetry change it without touching the checkbox.
        /// </summary>
        public bool IsEnabled
        {
            get;
            internal set;
        }
        public bool IsDisabeldForRetry
        {
            get;
            private set;
        }

        /// <summary>
        /// Read by SetUi to choose the panel colour.
        /// </summary>
        public bool Ok
        {
            get;
            internal set;
        }

        /// <summary>
        /// While this is true, SetUi paints Cornsilk whatever Ok or Failed say.
        /// </summary>
        public bool SetToUnknownStatus
        {
            get;
            internal set;
        }

        public int Slot
        {
            get;
            internal set;
        }

        /// <summary>
        /// Must be set before StartTempWatch, whose first line dereferences it; RunWatchActions
        /// reads its CurrentRecords.
        /// </summary>
        public ZeroFlowGenesisMeter Meter
        {
            get;
            internal set;
        }

        public bool LoginFailed
        {
            get;
            internal set;
        }

        public string OverridePassword
        {
            get;
            internal set;
        }

        /// <summary>
        /// Reads the field directly, without Invoke.
        /// </summary>
        internal decimal GetTemperature()
        {
            return nUD_TempField_Celsius.Value;
        }

        /// <summary>
        /// Set by watcherIsFailed; SetUi paints pink while this is true, even when the tile is
        /// disabled.
        /// </summary>
        public bool Failed
        {
            get;
            internal set;
        }

        public string Id
        {
            get => idText;
            internal set
            {
                idText = value;
                UpdateLbl(l_PcbId, idText);
                // Each setter decides visibility from its own value only, so whichever of Id and
                // Srn is set last decides whether both labels show.
                setSerialNumbersVisible(!string.IsNullOrEmpty(idText));
            }
        }

        public string Srn
        {
            get => srn;
            internal set
            {
                srn = value;
                UpdateLbl(L_Srnr, srn);
                setSerialNumbersVisible(!string.IsNullOrEmpty(Srn));
            }
        }

        /// <summary>
        /// Both labels stay hidden while IsEnabled is false, whatever vis says.
        /// </summary>
        private void setSerialNumbersVisible(bool vis)
        {
            if (vis && !IsEnabled)
                vis = false;

            UpdateVisControl(l_PcbId, vis);
            UpdateVisControl(L_Srnr, vis);
        }

        /// <summary>
        /// Shows or hides the °C label and the field together; hiding them also disables the field
        /// and makes it read-only.
        /// </summary>
        private void setTempinputVisible(bool vis)
        {
            UpdateVisControl(l_TempField_Celsius, vis);
            UpdateVisControl(nUD_TempField_Celsius, vis);
            UpdateEnableControl(nUD_TempField_Celsius, vis);
        }

        /// <summary>
        /// Only clears the flag; a task that has already started still finishes and may update the
        /// field.
        /// </summary>
        internal void StopTempWatch()
        {
            watchActiv = false;
        }

        /// <summary>
        /// In CalcTof mode, a failed table load is only logged. TempFromTofLUT is left empty or
        /// partly filled, watching still starts, and readings that cannot be looked up are then
        /// logged as temp NA.
        /// </summary>
        internal void StartTempWatch(TempMode tempMode = TempMode.Hand)
        {
            Meter.WriteLog($"StartTempWatch with {tempMode}");
            Meter.logAmpTest = true;
            if (tempMode == TempMode.CalcTof)
            {
                TempFromTofLUT = new List<Tuple<double, double>>();
                var pcbId = "notFound";
                try
                {
                    // The id is read twice before any fallback. If both attempts return null or
                    // empty and the slot is neither 11 nor 12, the request goes out with an empty
                    // id.
                    pcbId = Meter.GetPcbId(12, 2);

                    if (string.IsNullOrEmpty(pcbId))
                    {
                        pcbId = Meter.GetPcbId(12, 2);
                        if (string.IsNullOrEmpty(pcbId))
                        {
                            //Fake for 2016
                            // position 11                             
                            if (Meter.Slot == 11)
                            {
                                pcbId = "18370042";
                                Meter.WriteLog("Fake pcbid " + pcbId + " for 2016 slot 11");
                            }
                            if (Meter.Slot == 12)
                            {
                                pcbId = "182100096";
                                Meter.WriteLog("Fake pcbid " + pcbId + " for 2016 slot 11");
                            }
                        }
                    }
                    var json = LocalWebRequest.GetRequest($"http://203.0.113.25/MeterProcessState/api/TempFlange/GetLut?PcbId={pcbId}", 10000);
                    var list = JsonConvert.DeserializeObject<List<CordonelTempLut>>(json);

                    TempFromTofLUT = new List<Tuple<double, double>>();
                    // Rows are sorted by RefTempC ascending, so interPol's range test accepts
                    // readings only when AvgTof falls as RefTempC rises.
                    foreach (var item in list.OrderBy(a => a.RefTempC))
                    {
                        TempFromTofLUT.Add(new Tuple<double, double>(item.AvgTof, item.RefTempC));
                    }
                    var sb = new StringBuilder();
                    foreach (var item in TempFromTofLUT)
                    {
                        sb.Append("Tof:");
                        sb.Append(item.Item1);
                        sb.Append("=Temp:");
                        sb.Append(item.Item2);
                        sb.Append(",");
                    }
                    Meter.WriteLog("Load LUT " + sb.ToString() + " for meter " + pcbId);
                }
                catch (Exception e)
                {
                    Meter.WriteLog("StartTempWatch with LUT  faild for meter " + pcbId + " with ex" + e.Message);
                }
            }
            watchActiv = true;
            MeterTempMode = tempMode;
        }

        /// <summary>
        /// Starts one RunWatchActions on a pool thread, skipping the IsEnabled and watchActiv
        /// checks that timWatch_Tick makes.
        /// </summary>
        private void WatchTmrOnTick(object sender, EventArgs e)
        {
            var t = new Task(() => { RunWatchActions(); });
            t.Start();
        }
        internal void DisableTemperatureinput(bool disable)
        {
            UpdateEnableControl(nUD_TempField_Celsius, !disable);
        }

        /// <summary>
        /// When called from a worker, as RunWatchActions does, it re-enters itself on the UI thread
        /// through Invoke. With setControls true, it also reveals the hidden temperature input.
        /// </summary>
        public void SetTemperature(decimal temp, bool setControls = true)
        {
            if (nUD_TempField_Celsius.InvokeRequired)
            {
                Invoke(new Action<decimal, bool>(SetTemperature), new object[] { temp, setControls });
            }
            else
            {
                if (setControls)
                {
                    if (!nUD_TempField_Celsius.Visible)
                    {
                        setTempinputVisible(true);
                    }
                }
                // NumericUpDown throws if temp is outside 0..50 set in the designer; in
                // RunWatchActions that exception lands in its catch after the limit checks have
                // run for that tick.
                nUD_TempField_Celsius.Value = temp;
            }
        }

        public void changedTempreture(decimal newValue)
        {
            OnTempretureChangedHandler?.Invoke(this, new Processes.Itinerary.EventArgsDecimal(newValue));
        }

        /// <summary>
        /// The Update* helpers share one pattern: off the UI thread they Invoke themselves
        /// synchronously on this control's thread, where the property is then written.
        /// </summary>
        private void UpdateLbl(Label lbl, string text)
        {
            if (lbl.InvokeRequired)
            {
                Invoke(new Action<Label, string>(UpdateLbl), new object[] { lbl, text });
            }
            else
                lbl.Text = text;
        }

        private void UpdateVisControl(Control ctl, bool vis)
        {
            if (ctl.InvokeRequired)
            {
                Invoke(new Action<Control, bool>(UpdateVisControl), new object[] { ctl, vis });
            }
            else
                ctl.Visible = vis;
        }

        private void UpdateEnableControl(Control ctl, bool enab)
        {
            if (ctl.InvokeRequired)
            {
                Invoke(new Action<Control, bool>(UpdateEnableControl), new object[] { ctl, enab });
            }
            else
            {
                // For a NumericUpDown, ReadOnly is kept opposite to Enabled.
                if (ctl is NumericUpDown)
                    ((NumericUpDown)ctl).ReadOnly = !enab;

                ctl.Enabled = enab;
            }
        }

        /// <summary>
        /// Called from both the UI thread and worker threads. The lock serialises appends to logSb,
        /// and each message also goes to the meter's log when Meter is set.
        /// </summary>
        internal void Log(string message)
        {
            lock (logSb) { logSb?.AppendLine(message); }
            this.Meter?.WriteLog(message);

        }

        /// <summary>
        /// Returns everything logged since construction; nothing in this class clears logSb.
        /// </summary>
        public string GetLog()
        {
            if (logSb == null)
                return "";

            return logSb.ToString();
        }

        /// <summary>
        /// Keeps IsEnabled equal to the checkbox after a user click or a SetChecked call.
        /// </summary>
        private void cB_ZeroFlowCal_EnableMeter_CheckedChanged(object sender, EventArgs e)
        {
            IsEnabled = ((CheckBox)sender).Checked;
        }

        internal void SetChecked(bool isChecked)
        {
            if (cB_ZeroFlowCal_EnableMeter.InvokeRequired)
            {
                Invoke(new Action<bool>(SetChecked), new object[] { isChecked });
            }
            else
                cB_ZeroFlowCal_EnableMeter.Checked = isChecked;
        }

        /// <summary>
        /// Colour precedence: unknown status, or disabled and not failed, gives Cornsilk; next, Ok
        /// and not failed gives LightGreen; anything else gives LightPink. For example, a disabled
        /// tile that has Failed set is pink.
        /// </summary>
        internal void SetUi(bool v = false)
        {
            if (p_ZeroFlowCal_Meter.InvokeRequired)
            {
                Invoke(new Action<bool>(SetUi), new object[] { true });
            }
            else if (SetToUnknownStatus || (!IsEnabled && !this.Failed))
            {
                p_ZeroFlowCal_Meter.BackColor = System.Drawing.Color.Cornsilk;
            }
            else if (this.Ok && !this.Failed)
            {
                p_ZeroFlowCal_Meter.BackColor = System.Drawing.Color.LightGreen;
            }
            else
            {
                p_ZeroFlowCal_Meter.BackColor = System.Drawing.Color.LightPink;
            }
        }

        private void numericUpDown1_EnabledChanged(object sender, EventArgs e)
        {
        }

        private void timBlink_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on the UI thread every 5000 ms, since the designer enables timWatch. The reading
        /// runs as a separate task, and watcherFailed is checked right after starting it, so the
        /// flag mainly reflects failures found by earlier tasks.
        /// </summary>
        private void timWatch_Tick(object sender, EventArgs e)
        {
            try
            {
                if (IsEnabled && watchActiv)
                {
                    var t = new Task(() => { RunWatchActions(); });
                    t.Start();
                    if (watcherFailed)
                    {
                        var c = p_ZeroFlowCal_Meter.BackColor;
                        p_ZeroFlowCal_Meter.BackColor = failedBackgroundColor;
                        failedBackgroundColor = c;
                    }
                }
                else
                {
                    if (watchActiv)
                    {
                        Log("watcher activ but ctl is disabled!");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        /// <summary>
        /// Changes IsEnabled without touching the checkbox, which keeps showing its old state.
        /// </summary>
        internal void SetDisableForRetry()
        {
            IsEnabled = false;
            IsDisabeldForRetry = true;
        }

        /// <summary>
        /// IsDisabeldForRetry is never cleared in this class, so every later call re-enables the
        /// tile.
        /// </summary>
        internal void SetEnableAfterRetry()
        {
            if (IsDisabeldForRetry)
                IsEnabled = true;
        }

        /// <summary>
        /// Enables or disables the checkbox control itself; IsEnabled is not changed.
        /// </summary>
        internal void EnabeldBoxEnabel(bool enable)
        {
            UpdateEnableControl(cB_ZeroFlowCal_EnableMeter, enable);
        }

        /// <summary>
        /// Passes the click's EventArgs to OnRequestDetails, with this tile as the sender.
        /// </summary>
        private void pB_Meter_Click(object sender, EventArgs e)
        {
            OnRequestDetails?.Invoke(this, e);
        }

        private void l_TempField_Celsius_Click(object sender, EventArgs e)
        {
            Log("Click");
        }              
    }
}
