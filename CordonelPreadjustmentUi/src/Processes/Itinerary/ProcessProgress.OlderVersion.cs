/*
 * Defines the state shared between the running test steps and the user interface. ProcessProgress
 * holds the cancellation source, settings, flags and results. Steps change it through setters and
 * methods that raise events for the interface: status label, bubbles, debug messages, forced
 * failure, and flush and temperature requests. FlushDone is read by FlushProcess after
 * RequestFlush and set through its internal setter. Each EventArgs class carries one read-only
 * value, except the debug one, which adds a source, a slot and a PCB id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using Logic.ProductionToProductMapper.Cordonel;
using CordonelPreadjustmentUi.Parameters;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
namespace CordonelPreadjustmentUi.Processes.Itinerary
{
    public class EventArgsMeterSuccsessfull : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly List<int> Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsMeterSuccsessfull(List<int> value)
        {
            this.Value = value;
        }
    }

    public class EventArgsFlushRequest : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly FlushParams Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsFlushRequest(FlushParams value)
        {
            this.Value = value;
        }
    }


    public class EventArgsDecimal : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly decimal Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsDecimal(decimal value) { this.Value = value; }
    }

    public class EventArgsBool : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly bool Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsBool(bool value) { this.Value = value; }
    }

    public class EventArgsMeterSize : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly MeterSize Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsMeterSize(MeterSize value) { this.Value = value; }
    }

    

    public class EventArgsString : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly string Value;

        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsString(string value) { this.Value = value; }
    }

    /// <summary>
    /// The parameter order differs from DebugMessage, which takes the slot before the source; here
    /// the source defaults to empty, but there it defaults to "APP".
    /// </summary>
    public class EventArgsDebug : EventArgs
    {
        /// <summary>
        /// Container für den Übertragenen Wert
        /// </summary>
        public readonly string Value;

        public readonly string Source;
        public readonly string PcbId;

        public readonly int? Slot;



        /// <summary>
        /// Konstuktor mit sofortiger zuweisung des übertragenen Wertes
        /// </summary>
        /// <param name="value"></param>
        public EventArgsDebug(string value, string source="", int? slot= null, string pcbID="")
        {
            Value = value;
            Slot = slot;
            Source = source;
            PcbId = pcbID;
        }

        
    }

    public class ProcessProgress
    {
        /// <summary>
        /// BaseProcess's watcher stops without a summary once this is cancelled, and CheckAbort
        /// treats cancellation as failure.
        /// </summary>
        public CancellationTokenSource CancellationSource = new CancellationTokenSource();

        public String[] Passwords;
        public String[] ThermoPasswords;
        public bool[] MeterEnable;
        public bool[] ThermoEnable;
        public bool StopSequence = false;

        /// <summary>
        /// Set by GetSequenceResult at the end of a step; true means the step failed as a whole.
        /// </summary>
        public bool Aborted = false;
        public bool[] AllOk;
        public bool[] MeterOk;
        public bool[] ThermoOk;

        public Image Logo { get; internal set; }

        private bool bubbles;
        public bool Bubbles
        {
            get
            {
                return this.bubbles;
            }
            // Each set raises OnBubblesChanged, even when the value is unchanged, and handlers run
            // synchronously on the thread that sets it.
            internal set
            {
                this.bubbles = value;
                if (OnBubblesChanged != null) OnBubblesChanged(this, new EventArgsBool(value));
            }
        }

        private string statusLabel;
        public string StatusLabel
        {
            get
            {
                return this.statusLabel;
            }
            // Like Bubbles, every set raises OnStatusLabelChanged synchronously on whatever thread
            // sets it.
            internal set
            {
                this.statusLabel = value;
                if (OnStatusLabelChanged != null) OnStatusLabelChanged(this, new EventArgsString(value));
            }
        }

        internal PreAdjustmentSettingsContainer Setting { get; set; }

        public bool IsBusy { get; internal set; }
        public bool TempretureSelected { get; internal set; }
        

        /// <summary>
        /// Cleared by RequestFlush and polled by FlushProcess; only the internal setter can report
        /// the flush as done.
        /// </summary>
        public bool FlushDone { get; internal set; }

        public bool IsAutomaticMode { get; internal set; }




        /// <summary>
        /// Returns true when cancellation is requested. Otherwise, if a control is given, it
        /// returns true when that control is disabled, so a disabled slot is handled like a
        /// cancelled one. With no control it returns false.
        /// </summary>
        internal bool CheckForCancellation(MeterStateControl meterctl= null)
        {
            if (CancellationSource.IsCancellationRequested)
            {
                return CancellationSource.IsCancellationRequested;
            }
            if (meterctl == null) return false;
            if (!meterctl.IsEnabled)
            {
                return true;
            }
            return false;
        }

        public event EventHandler<EventArgsBool> OnBubblesChanged;
        public event EventHandler<EventArgsBool> OnRequestTempretureSelection;

        /// <summary>
        /// With no handler attached, the selection counts as made at once; otherwise
        /// TempretureSelected is left for the handler's side to set.
        /// </summary>
        internal void RequestTempretureSelection()
        {
            if (OnRequestTempretureSelection == null)
            {
                TempretureSelected = true;
                return;
            }
            OnRequestTempretureSelection(this, new EventArgsBool(true));

        }

        public event EventHandler<EventArgsString> OnStatusLabelChanged;

        public event EventHandler<EventArgsDebug> OnDebugMessageChanged;
        public event EventHandler OnForceFailedMessage;
        /// <summary>
        /// Null until set through the internal setter; RequestTemperatur only raises an event and
        /// does not set this value.
        /// </summary>
        public double? PushedTestBenchTemp { 
            
            get => pushedTestBenchTemp; 
            
            internal set { pushedTestBenchTemp = value; } 
        }

        public void ForceFailedMessage()
        {
            if (OnForceFailedMessage != null) OnForceFailedMessage(this, new EventArgs());
        }
        public event EventHandler<EventArgsMeterSize> OnRequestFlush;
        /// <summary>
        /// FlushDone is cleared before the event is raised, so a handler that sets it during the
        /// call still leaves it true.
        /// </summary>
        public void RequestFlush(MeterSize size)
        {
            this.FlushDone = false;
            if (OnRequestFlush != null) OnRequestFlush(this, new EventArgsMeterSize(size));
        }
        
        public event EventHandler<EventArgs> OnRequestTemperatur;
        private double? pushedTestBenchTemp = null;

        public void RequestTemperatur()
        {
            if (OnRequestTemperatur != null) OnRequestTemperatur(this, new EventArgs());
        }

        /// <summary>
        /// Reads meterctl.Meter.PcbId and Setting.Culture, so both must be set before a return note
        /// is made.
        /// </summary>
        internal void GenerateReturnNote(string reason, MeterStateControl meterctl)
        {
            GenerateReport.GenerateReturnNote(meterctl.Slot, meterctl.Meter.PcbId, reason, meterctl.GetLog(), this.Setting.Culture, Logo);
        }

        /// <summary>
        /// Messages are dropped silently when nothing subscribes to OnDebugMessageChanged.
        /// </summary>
        public void DebugMessage(string msg, int? slot = null, string source = "APP", string PcbID = "")
        {
            if (OnDebugMessageChanged != null) OnDebugMessageChanged(this, new EventArgsDebug(msg, source,  slot,  PcbID));
        }
    }


}
