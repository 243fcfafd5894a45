/*
 * Tracks one measurement of a device under test for one slot and channel as a state machine driven
 * by incoming records. StartMeasurement clears earlier data and waits for a start record. The
 * timer or RequestIntermediateRecord raises OnActionStateHasChanged and waits for an intermediate
 * record, and StopMeasurement waits for a stop record. AddData accepts a record only when its sync
 * mark fits the current state, and after each intermediate or stop record it compares the counters
 * with the previous record to accumulate counter rollover in volume and time. The result getters
 * pass pairs of stored records and that rollover to MeasurementResults.
 */
using System;
using System.Timers;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Metrology.Measurements.Consts;
using Jaltelio.Common.Utils.Logging;

namespace Jaltelio.Common.Metrology.Measurements
{
    public class BaseMeasurement : IMeasurement
    {
        public MeasurementStates MeasurementState
        {
            get { return this._state; }
            set
            {
                // Intermediate waits are refused while a start or stop is pending or after
                // completion, and IsRunning is refused while a stop is pending or after
                // completion; a refused value is only logged. So a timer tick after
                // StopMeasurement cannot pull the measurement back, and every other move,
                // including to NotStarted or IsWaitingForEndData, is applied.
                if (value == MeasurementStates.IsWaitingForIntermediateData &&
                    (this._state == MeasurementStates.IsCompleted || this._state == MeasurementStates.IsWaitingForEndData ||
                     this._state == MeasurementStates.IsWaitingForStartData))
                {
                    this.LoggerMeasurement.Info($"Tried to override measurement state with {value} while current state is {this._state}");
                } else if (value == MeasurementStates.IsRunning && (this._state == MeasurementStates.IsWaitingForEndData ||
                                                                    this._state == MeasurementStates.IsCompleted))
                {
                    this.LoggerMeasurement.Info($"Tried to override measurement state with {value} while current state is {this._state}");
                }
                else
                {
                    this._state = value;
                }
            }
        }

        /// <summary>
        /// Only GetFinalMeasurementResult reads this; the short-term and intermediate results
        /// always count both directions.
        /// </summary>
        public MeasurementDirection FlowDirectionforCalculatingVol { get; set; } =  MeasurementDirection.TakeBoth;


        /// <summary>
        /// Raised when an intermediate record is requested; the event args carry no state, and the
        /// new state is read from MeasurementState.
        /// </summary>
        public event EventHandler OnActionStateHasChanged;


        /// <summary>
        /// The timer fires until Dispose; each tick does nothing unless the state is IsRunning.
        /// </summary>
        public BaseMeasurement(int slot, Type measurementRecordType, int intermediateUpdateTimeS, int channel = 0 )
        {
            //auto update intermediate data
            this._timer = new Timer(intermediateUpdateTimeS * 1000);
            
            // The interval is in milliseconds, so 5 seconds gives 5000; System.Timers.Timer throws
            // ArgumentException for an interval of zero or less, so intermediateUpdateTimeS must
            // be positive.
            this._timer.Start();
            this._timer.Elapsed += this.RequestIntermediateRecordByTimer;

            this.Slot = slot;
            this._channel = channel;
            this._measurementRecordType = measurementRecordType;
            this.LoggerMeasurement = NLogHelper.CreateOrGetMultiLogger($"Slot:{this.Slot}", "Slot", "Measurement", "MeterBase", "MeterBase");
            
        }

        public void RequestIntermediateRecordByTimer(System.Object o, ElapsedEventArgs e)
        {
           
            // Elapsed runs on a thread-pool thread; the timer's sender and ElapsedEventArgs are
            // passed on to listeners unchanged.
            if (this.MeasurementState != MeasurementStates.IsRunning)
                return;
            this.MeasurementState = MeasurementStates.IsWaitingForIntermediateData;
            this.OnActionStateHasChanged?.Invoke(o, e);
        }
        /// <summary>
        /// Does the same step as a timer tick, on demand; it is ignored unless the state is
        /// IsRunning, so it cannot start or revive a measurement.
        /// </summary>
        public void RequestIntermediateRecord()
        {
            if (this.MeasurementState != MeasurementStates.IsRunning)
                return;
            this.MeasurementState = MeasurementStates.IsWaitingForIntermediateData;
            this.OnActionStateHasChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hides object.GetType, so through IMeasurement or a BaseMeasurement reference it returns
        /// the record type given to the constructor, not this object's runtime type.
        /// </summary>
        public Type GetType()
        {
            return this._measurementRecordType;
        }

        public int GetChannel() => this._channel;

        /// <summary>
        /// StartMeasurement calls this, so rollover from an earlier run stays out of the next results.
        /// </summary>
        public void Clear()
        {
            this.DutStartRecord = this.DutStopRecord = null;
            this.IntermediateRecord = this._lastIntermediateRecord = this._last2IntermediateRecord = null;
            this._accuDutOverflowVolumeCm = this._accuDutOverflowTimeS = this._lastOverflowVolumeCm = this._lastOverflowTimeS = 0;
            // The setter never refuses NotStarted, so Clear always resets the state.
            this.MeasurementState = MeasurementStates.NotStarted;
        }

        public void Dispose()
        {
            // Clear runs first so the stored records and rollover sums are dropped before the
            // timer is released.
            this.Clear();
            this._timer.Dispose();
        }

        /// <summary>
        /// Rate over the last two intermediate records only, with the rollover between them. Right
        /// after the start record both are the start record, so the time span is zero.
        /// </summary>
        public MeasurementResults GetShortTermMeasurementResult(double? refVolumeCm = null, double? refTimeS = null)
        {
            // Both slots are filled together by a start record and emptied together by Clear, so
            // this exception means no start record has been accepted since the last Clear.
            if (this._last2IntermediateRecord == null || this._lastIntermediateRecord == null)
                throw new ApplicationException("Measurement records missing");
            return new MeasurementResults(this._last2IntermediateRecord, this._lastIntermediateRecord, this._lastOverflowVolumeCm,
                this._lastOverflowTimeS, refVolumeCm, refTimeS, this._channel, MeasurementDirection.TakeBoth);
        }

        /// <summary>
        /// Covers the whole run so far: from the start record to the latest accepted intermediate
        /// or stop record, with all accumulated rollover.
        /// </summary>
        public MeasurementResults GetIntermediateMeasurementResult(double? refVolumeCm = null, double? refTimeS = null)
        {
            if (this.DutStartRecord == null || this.IntermediateRecord == null)
                throw new ApplicationException("Measurement records missing");
            return new MeasurementResults(this.DutStartRecord, this.IntermediateRecord, this._accuDutOverflowVolumeCm,
                this._accuDutOverflowTimeS, refVolumeCm, refTimeS, this._channel, MeasurementDirection.TakeBoth);
        }
        
        /// <summary>
        /// Needs an accepted stop record; refVolumeCm has no default here, unlike the other two
        /// getters, and the volume counter follows FlowDirectionforCalculatingVol.
        /// </summary>
        public MeasurementResults GetFinalMeasurementResult(double? refVolumeCm, double? refTimeS = null)
        {
            if (this.DutStartRecord == null || this.DutStopRecord == null)
                throw new ApplicationException("Measurement records missing");
            return new MeasurementResults(this.DutStartRecord, this.DutStopRecord, this._accuDutOverflowVolumeCm,
                this._accuDutOverflowTimeS, refVolumeCm, refTimeS, this._channel, FlowDirectionforCalculatingVol);
        }

        /// <summary>
        /// Called after IntermediateRecord has been replaced by the new record; it compares that
        /// record with _lastIntermediateRecord and then shifts both previous-record slots.
        /// </summary>
        private void CheckForOverFlowVolumeAndTime()
        {
            if (this.IntermediateRecord == null || this._lastIntermediateRecord == null)
                return;
            var accuVolumeCmBefore = this._accuDutOverflowVolumeCm;
            var accuTimeSBefore = this._accuDutOverflowTimeS;
            var overflowVolumeCm = this.IntermediateRecord.GetOverflowVolumeCm();
            var currentVolumeCm = this.IntermediateRecord.GetVolumeCm();
            var lastVolumeCm = this._lastIntermediateRecord.GetVolumeCm();
            // A jump larger than half the counter's overflow volume counts as a rollover, not as
            // flow. Example: overflow volume 1000, last 990, current 10 gives a jump of 980, which
            // exceeds 500; the counter fell, so 1000 is added and the effective reading is 1010. A
            // rise past the threshold counts as a rollover below zero and subtracts the overflow
            // volume. With an overflow volume of zero any change takes this branch but adds or
            // subtracts nothing.
            if (Math.Abs(currentVolumeCm - lastVolumeCm) > (0.5 * overflowVolumeCm))
            {
                if (currentVolumeCm > lastVolumeCm)
                {
                    this._accuDutOverflowVolumeCm -= overflowVolumeCm;
                    this.LoggerMeasurement.Info(
                        $"Slot:{Slot}, Channel: {IntermediateRecord.GetChannel()} - has negative overflow. currentVolumeQm ({currentVolumeCm}) - lastVolumeQm ({lastVolumeCm}). " +
                        $"current accuOverflowVolume is {this._accuDutOverflowVolumeCm}");
                }
                else
                {
                    this._accuDutOverflowVolumeCm += overflowVolumeCm;
                    this.LoggerMeasurement.Info(
                        $"Slot:{Slot}, Channel: {IntermediateRecord.GetChannel()} - has positive overflow. currentVolumeQm ({currentVolumeCm}) - lastVolumeQm ({lastVolumeCm}). " +
                        $"current accuOverflowVolume is {this._accuDutOverflowVolumeCm}");
                }
            }

            var overflowTimeS = this.IntermediateRecord.GetOverflowTimeS();
            var currentTimeS = this.IntermediateRecord.GetTimeS();
            var lastTimeS = this._lastIntermediateRecord.GetTimeS();
            // Any fall in time counts as one time rollover, with no size test. Example: last 3590,
            // current 10 and overflow 3600 adds 3600, for an effective 3610.
            if (currentTimeS < lastTimeS)
            {
                this._accuDutOverflowTimeS += overflowTimeS;
            }

            // Shifts the window for the short-term result; the two differences hold only the
            // rollover found in this call, so that result counts only the rollover between its own
            // two records.
            this._last2IntermediateRecord = this._lastIntermediateRecord;
            this._lastIntermediateRecord = this.IntermediateRecord;
            this._lastOverflowVolumeCm = this._accuDutOverflowVolumeCm - accuVolumeCmBefore;
            this._lastOverflowTimeS = this._accuDutOverflowTimeS - accuTimeSBefore;
    }

        /// <summary>
        /// Reads the field directly and returns the same value as the MeasurementState getter.
        /// </summary>
        public MeasurementStates GetMeasurementState()
        {
            return this._state;
        }
        
        public void StopMeasurement()
        {
            this.LoggerMeasurement.Info($"Slot:{Slot} - Stop of measurement");
            // The setter never refuses IsWaitingForEndData, so a stop is taken from any state,
            // even NotStarted; only a later stop record then completes the run.
            this.MeasurementState = MeasurementStates.IsWaitingForEndData;
        }

        public void StartMeasurement()
        {
            // Clear comes first, so records and rollover from an earlier run are gone before a
            // start record can be accepted.
            this.Clear();
            this.LoggerMeasurement.Info($"Slot:{Slot} - Start of measurement");
            this.MeasurementState = MeasurementStates.IsWaitingForStartData;
        }

        public void StartIntermediateMeasurement()
        {
            this.LoggerMeasurement.Info($"Slot:{Slot} - Start of intermediate measurement");
            // Unlike RequestIntermediateRecord, this does not require IsRunning and raises no
            // event; the setter still refuses it while a start or stop is pending or after
            // completion.
            this.MeasurementState = MeasurementStates.IsWaitingForIntermediateData;
        }


        /// <summary>
        /// A record that does not fit the current state is dropped without a log. The channel is
        /// not checked here, and MeasurementResults reports a mismatch as WrongChannel.
        /// </summary>
        public void AddData(IMeasurementRecord record)
        {
            var syncMarkRecord = record.GetDataSyncMark();
            var chan = record.GetChannel();
            if (this.MeasurementState == MeasurementStates.IsWaitingForStartData &&
                syncMarkRecord == SyncMarkRecord.StartRecord)
            {
                // The start record fills all three record slots, so the first rollover check and
                // the first short-term result compare against the start.
                this.DutStartRecord = record;
                this._lastIntermediateRecord = this.DutStartRecord;
                this._last2IntermediateRecord = this.DutStartRecord;
                this.IntermediateRecord = this.DutStartRecord;
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Received start record({this.DutStartRecord})");
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Calibration state set to 'IsRunning'");
                this.MeasurementState = MeasurementStates.IsRunning;
            }
            else if (this.MeasurementState == MeasurementStates.IsWaitingForIntermediateData)
            {
                // IntermediateRecord must be set before the rollover check, which reads it as the
                // current record.
                this.IntermediateRecord = record;
                this.CheckForOverFlowVolumeAndTime();
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Received intermediate record({this.IntermediateRecord})");
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Calibration state set to 'IsRunning'");
                this.MeasurementState = MeasurementStates.IsRunning;
            }
            else if (this.MeasurementState == MeasurementStates.IsWaitingForEndData &&
                     (syncMarkRecord == SyncMarkRecord.ManualStopRecord || syncMarkRecord == SyncMarkRecord.TargetReachedStopRecord))
            {
                this.DutStopRecord = record;
                // The stop record is copied into IntermediateRecord so that the rollover check
                // also covers it and the intermediate result then ends at the stop.
                this.IntermediateRecord = this.DutStopRecord;
                this.CheckForOverFlowVolumeAndTime();
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Received end record({this.DutStopRecord})");
                this.LoggerMeasurement.Info($"Slot:{Slot}, Channel:{chan} - Calibration state set to 'IsCompleted'");
                this.MeasurementState = MeasurementStates.IsCompleted;
            }
        }

        public IMeasurementRecord DutStartRecord;
        public IMeasurementRecord DutStopRecord;
        IMeasurementRecord _lastIntermediateRecord = null;
        IMeasurementRecord _last2IntermediateRecord = null;
        public IMeasurementRecord IntermediateRecord;
        /// <summary>
        /// Signed sum of all rollover since the start record: volume rollover can add or subtract,
        /// while time rollover only adds.
        /// </summary>
        double _accuDutOverflowVolumeCm;
        double _accuDutOverflowTimeS;
        /// <summary>
        /// Rollover found by the most recent check only, used by the short-term result.
        /// </summary>
        double _lastOverflowVolumeCm;
        double _lastOverflowTimeS;
        readonly Timer _timer;
        public readonly NLog.ILogger LoggerMeasurement;
        public readonly int Slot;
        readonly int _channel;
        MeasurementStates _state;
        readonly Type _measurementRecordType;
    }
}
