/*
 * ProcessProgress is the state object that a running process and its UI share. The process sets
 * Bubbles and StatusLabel and calls DebugMessage, each of which raises an event, and it asks for
 * flushing, temperature selection or a temperature through request events. Flags such as
 * TempretureSelected, FlushDone, IsBusy and Aborted, together with CancellationSource, carry state
 * in both directions. The EventArgs classes wrap the values these events pass, in readonly fields
 * set once by their constructors.
 */
using CordonelPreadjustmentUi.Processes;
using System;
using System.Drawing;
using System.Threading;
using Jaltelio.Common.Logic.ProductionOrderCore.OrderData;

namespace CordonelPreadjustmentUi.Processes.Itinerary
{
    public class EventArgsMeterSuccsessfull : EventArgs
    {
        public readonly System.Collections.Generic.List<int> Value;

        public EventArgsMeterSuccsessfull(System.Collections.Generic.List<int> value)
        {
            this.Value = value;
        }
    }

    public class EventArgsFlushRequest : EventArgs
    {
        public readonly Jaltelio.Common.Ui.CordonelPreadjustmentUi.Parameters.FlushParams Value;

        public EventArgsFlushRequest(Jaltelio.Common.Ui.CordonelPreadjustmentUi.Parameters.FlushParams value)
        {
            this.Value = value;
        }
    }

    public class EventArgsDecimal : EventArgs
    {
        public readonly decimal Value;

        public EventArgsDecimal(decimal value)
        {
            this.Value = value;
        }
    }

    public class EventArgsBool : EventArgs
    {
        public readonly bool Value;

        public EventArgsBool(bool value)
        {
            this.Value = value;
        }
    }

    public class EventArgsMeterSize : EventArgs
    {
        public readonly MeterSize Value;

        public EventArgsMeterSize(MeterSize value)
        {
            this.Value = value;
        }
    }

    public class EventArgsString : EventArgs
    {
        public readonly string Value;

        public EventArgsString(string value)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Carries a message with an optional slot, source and PcbId. The constructor takes source
    /// before slot, which is the reverse of DebugMessage's parameter order.
    /// </summary>
    public class EventArgsDebug : EventArgs
    {
        public readonly string Value;
        public readonly string Source;
        public readonly string PcbId;
        public readonly int? Slot;

        public EventArgsDebug(string value, string source = "", int? slot = null, string pcbID = "")
        {
            this.Value = value;
            this.Slot = slot;
            this.Source = source;
            this.PcbId = pcbID;
        }
    }

    public class ProcessProgress
    {
        public string[] Passwords;
        public string[] ThermoPasswords;
        public bool[] MeterEnable;
        public bool[] ThermoEnable;
        public bool StopSequence;
        /// <summary>
        /// Written by BaseProcess.GetSequenceResult, which resets it to false before judging the
        /// controls.
        /// </summary>
        public bool Aborted;

        public bool[] AllOk;
        public bool[] MeterOk;
        public bool[] ThermoOk;

        public event EventHandler<EventArgsBool> OnBubblesChanged;

        private bool bubbles;

        /// <summary>
        /// The setter raises OnBubblesChanged on every assignment, even when the value is
        /// unchanged, synchronously on the thread that sets it.
        /// </summary>
        public bool Bubbles
        {
            get { return this.bubbles; }
            internal set
            {
                this.bubbles = value;
                if (this.OnBubblesChanged != null)
                {
                    this.OnBubblesChanged(this, new EventArgsBool(value));
                }
            }
        }

        /// <summary>
        /// Returns true when cancellation is requested, or when a given control is not enabled.
        /// With no control and no cancellation it returns false, so a disabled control counts as
        /// cancelled for that control only.
        /// </summary>
        internal bool CheckForCancellation(Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl meterctl = null)
        {
            if (this.CancellationSource.IsCancellationRequested)
            {
                return this.CancellationSource.IsCancellationRequested;
            }
            else if (meterctl == null)
            {
                return false;
            }
            else if (!meterctl.IsEnabled)
            {
                return true;
            }
            return false;
        }

        public event EventHandler<EventArgsBool> OnRequestTempretureSelection;

        /// <summary>
        /// With no subscriber, the selection counts as done at once through TempretureSelected.
        /// With a subscriber, the handler receives true and the flag is left unchanged here.
        /// </summary>
        public void RequestTempretureSelection()
        {
            if (this.OnRequestTempretureSelection == null)
            {
                this.TempretureSelected = true;
            }
            else
            {
                this.OnRequestTempretureSelection(this, new EventArgsBool(true));
            }
        }

        private string statusLabel;
        public event EventHandler<EventArgsString> OnStatusLabelChanged;

        /// <summary>
        /// Like Bubbles, every set raises its event; BaseProcess.ReadRegister sets it to a
        /// culture-specific wait message.
        /// </summary>
        public string StatusLabel
        {
            get { return statusLabel; }
            internal set
            {
                statusLabel = value;
                if (this.OnStatusLabelChanged != null)
                {
                    this.OnStatusLabelChanged(this, new EventArgsString(value));
                }
            }
        }

        internal PreAdjustmentSettingsContainer Setting { get; set; }

        public bool IsBusy { get; internal set; }

        public bool TempretureSelected { get; internal set; }
        public bool FlushDone { get; internal set; }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? pushedTestBenchTemp = null;

        public double? PushedTestBenchTemp { get => pushedTestBenchTemp; internal set => pushedTestBenchTemp = value; }

        public bool IsAutomaticMode { get; internal set; }

        public event EventHandler<EventArgsDebug> OnDebugMessageChanged;
        public event EventHandler OnForceFailedMessage;

        public void ForceFailedMessage()
        {
            this.OnForceFailedMessage?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgsMeterSize> OnRequestFlush;

        /// <summary>
        /// FlushDone is cleared before the event is raised, so a handler that finishes
        /// synchronously and sets it to true is not overwritten.
        /// </summary>
        public void RequestFlush(MeterSize size)
        {
            this.FlushDone = false;
            this.OnRequestFlush?.Invoke(this, new EventArgsMeterSize(size));
        }

        public event EventHandler<EventArgs> OnRequestTemperatur;

        public void RequestTemperatur()
        {
            this.OnRequestTemperatur?.Invoke(this, EventArgs.Empty);
        }

        public Image Logo { get; internal set; }

        /// <summary>
        /// Each instance gets its own source; BaseProcess checks it while waiting for tasks and in
        /// CheckAbort.
        /// </summary>
        public CancellationTokenSource CancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Builds the note from the control's slot, its meter's PcbId and its log, together with
        /// Setting.Culture and Logo.
        /// </summary>
        internal void GenerateReturnNote(string reason, Jaltelio.Common.Ui.CordonelPreadjustmentUi.MeterStateControl meterctl)
        {
            Jaltelio.Common.Ui.CordonelPreadjustmentUi.GenerateReport.GenerateReturnNote(meterctl.Slot, meterctl.Meter.PcbId, reason, meterctl.GetLog(), Setting.Culture, Logo);
        }

        /// <summary>
        /// With no subscriber the message is dropped. The source defaults to APP, while the
        /// BaseProcess register helpers pass CC.
        /// </summary>
        public void DebugMessage(string msg, int? slot = null, string source = "APP", string PcbID = "")
        {
            if (this.OnDebugMessageChanged != null)
            {
                this.OnDebugMessageChanged(this, new EventArgsDebug(msg, source, slot, PcbID));
            }
        }
    }
}
