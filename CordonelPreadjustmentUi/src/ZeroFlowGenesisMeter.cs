/*
 * Extends GenesisMeter for the zero-flow and amplitude tests: it opens ports, listens to decoded
 * streaming records and collects per-path statistics from them. A run is StartRecordData, which
 * clears the record queue, hooks the decode event and sends a sync marker, followed by
 * StopRecordData, which unhooks the event and sends the no-sync marker. While hooked, each
 * calibration record has its amplitudes scaled to mV, is queued in CurrentRecords and stored in
 * Decoded, and, depending on its validity and the flags, is counted into the line, bad-data,
 * amplitude and delta time-of-flight containers. Register reads and writes wrap the base calls in
 * a retry loop of up to nine attempts.
 */
using CordonelPreadjustmentUi.Helper;
using Logic.ProductionToProductMapper.Cordonel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.EventArguments;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

namespace CordonelPreadjustmentUi
{
    public class ZeroFlowGenesisMeter : GenesisMeter
    {
        /// <summary>
        /// Base setup comes from SetupFromConfigFile for the slot. Local state is then reset, and
        /// the register watch service is enabled with the URL from ServiceUrls.
        /// </summary>
        public ZeroFlowGenesisMeter(int Slot, int PathsCount=3, bool ignorCurruptdata = true) : base()
        {
            SetupFromConfigFile(Slot, ignorCurruptdata);
            Setup(PathsCount);
            Configuration.UseRegisterWatchService = true;
            Configuration.RegisterWatchServiceUrl = ServiceUrls.RegisterWatchServiceUrl();
        }

        /// <summary>
        /// Takes both port configurations directly. Unlike the other constructor, it does not set
        /// RegisterWatchServiceUrl.
        /// </summary>
        public ZeroFlowGenesisMeter(int Slot, int PathsCount, PortConfig request, PortConfig streaming, bool ignoreCurrptData) : base()
        {
            base.SetupGenesisMeter(Slot, request, streaming, ignoreCurrptData, "");
            Setup(PathsCount);
            Configuration.UseRegisterWatchService = true;
        }

        /// <summary>
        /// Zeroes every cached GP30 register value and request flag, copies Slot into MeterNumber
        /// and creates each per-path container for PathsCount paths. Both constructors call it
        /// after their base setup call.
        /// </summary>
        private void Setup(int PathsCount)
        {
            LogRawData(true);
            GP30LastRegister = new byte[] { 0x00, 0x00 };
            this.GP30LastPayloadLsb = 0x00;
            this.GP30LastCommand = 0x00;
            this.GP30RXPayload = 0x00;
            this.GP30RequestStarted = false;
            this.GP30RequestFailed = false;
            this.GP30RequestGotAnswer = false;
            this.FirstHitLevelUpPath0 = 0x00;
            this.FirstHitLevelUpPath1 = 0x00;
            this.FirstHitLevelUpPath2 = 0x00;
            this.FirstHitLevelDownPath0 = 0x00;
            this.FirstHitLevelDownPath1 = 0x00;
            this.FirstHitLevelDownPath2 = 0x00;
            this.Starthit = 0x00;
            this.Amplitude = 0x00;
            this.Samplerate = 0x00;
            this.CalibrationFactorPath0 = 0x00;
            this.CalibrationFactorPath1 = 0x00;
            this.CalibrationFactorPath2 = 0x00;
            this.ZeroOffsetPath0 = 0x00;
            this.ZeroOffsetPath1 = 0x00;
            this.ZeroOffsetPath2 = 0x00;
            this.LedMode = 0x00;
            this.MeterNumber = Slot;
            this.GlobalCulture = CultureInfo.CreateSpecificCulture("en-US");
            this.Gp30LastByte = 0x00;

            //Zeroflow pipe check
            this.linesRecived = new MultiPathDataLogContainer<long>(PathsCount);
            this.listOfTotalTimeOfFlightSPerPath = new ActivityCheckMultiPathDataLogContainer<List<double>>(PathsCount);
            // The decode handler copies a path's list with ToList before appending. A path with no
            // list stored here makes that step throw, and the exception ends up in the handler's
            // catch.
            this.listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());
            this.BadDataCounterZeroFlowTest = new MultiPathDataLogContainer<long>(PathsCount);
            this.LineCounterZeroFlowTest = new MultiPathDataLogContainer<long>(PathsCount);
            this.AmplitudeValuesUp = new MultiPathDataLogContainer<List<double>>(PathsCount); //Up
            this.AmplitudeValuesDown = new MultiPathDataLogContainer<List<double>>(PathsCount); //Down
            this.DeltaTimeOfFlightAverage = new MultiPathDataLogContainer<List<double>>(PathsCount); //List to calculate Average DeltaTOF over all received pipes
            this.Decoded = new MultiPathDataLogContainer<CalibrationRecord>(PathsCount);
        }

        private bool logZeroFlow = false;
        /// <summary>
        /// Public so callers can turn it on. It makes the decode handler log raw data and collect
        /// total time of flight per path.
        /// </summary>
        public bool logAmpTest = false;

        public byte Gp30LastByte { get; set; }
        private byte[] GP30LastRegister { get; set; }
        public void SetGP30LastRegister(byte[] data)
        {
            this.GP30LastRegister = data;
        }
        private byte GP30LastPayloadLsb { get; set; }
        public byte GP30LastCommand { get; set; }
        private byte GP30RXPayload { get; set; }
        private bool GP30RequestStarted { get; set; }
        private bool GP30RequestFailed { get; set; }
        private bool GP30RequestGotAnswer { get; set; }
        private byte Privilege { get; set; }
        private byte FirstHitLevelUpPath0 { get; set; }
        private byte FirstHitLevelUpPath1 { get; set; }
        private byte FirstHitLevelUpPath2 { get; set; }
        private byte FirstHitLevelDownPath0 { get; set; }
        private byte FirstHitLevelDownPath1 { get; set; }
        private byte FirstHitLevelDownPath2 { get; set; }
        private byte PercentPath0 { get; set; }
        private byte PercentPath1 { get; set; }
        private byte PercentPath2 { get; set; }
        public byte Subreason { get; set; }
        private byte Starthit { get; set; }
        private byte StoreCalibration { get; set; }
        private byte Amplitude { get; set; }
        private byte Samplerate { get; set; }
        private ushort CalibrationFactorPath0 { get; set; }
        private ushort CalibrationFactorPath1 { get; set; }
        private ushort CalibrationFactorPath2 { get; set; }
        private int ZeroOffsetPath0 { get; set; }
        private int ZeroOffsetPath1 { get; set; }
        private int ZeroOffsetPath2 { get; set; }
        private byte LedMode { get; set; }
        private byte UpdatePeriode { get; set; }
        private byte FirstHitShift { get; set; }
        private uint ToFTempCalibrate { get; set; }
        private int ToFTempOffsetPath0 { get; set; }
        private int ToFTempOffsetPath1 { get; set; }
        private int ToFTempOffsetPath2 { get; set; }
        public int MeterNumber { get; set; }
        private CultureInfo GlobalCulture { get; set; }
        private byte MeterSize { get; set; }
        /// <summary>
        /// Only this class sets these. The decode handler clears both indicators once every path
        /// has reached ZeroflowOffsetTestNumberOfLines good lines.
        /// </summary>
        public bool CalculationIndicatorZeroFlowTest { get; private set; }
        public bool LoggingIndicatorZeroFlowTest { get; private set; }
        public long ZeroflowOffsetTestNumberOfLines { get; private set; }




        private List<string> logContent = new List<string>();

        /// <summary>
        /// Receives every decoded calibration record with amplitudes already in mV. StartRecordData
        /// clears it but StopRecordData does not, so records stay readable after a run.
        /// </summary>
        public ConcurrentQueue<CalibrationRecord> CurrentRecords = new ConcurrentQueue<CalibrationRecord>();

        public CalibrationResult calibrationResult = new CalibrationResult();

        public bool LogOnEnable;
        public bool AmplitudeEnable;
        public bool ZeroFlowOffsetEnable;
        public bool TempCalEnable;
        public bool CompletionEnable;

        public bool LoginFailed;
        public bool PreparationFailed;
        public bool AmplitudeFailed;
        public bool ZeroFlowOffsetFailed;
        public bool TempCalFailed;
        public bool CompletionFailed;

        public bool Ok;
        public bool EmptyPipeCheckEnable;
        public bool EmptyPipeCheckFailed;

        /////////////////////// User Selection Stuff ///////////////

        public bool MeterSelected;

        /////////////////////// ZeroflowPipeCheckTest Stuff ///////////////

        public ActivityCheckMultiPathDataLogContainer<List<double>> listOfTotalTimeOfFlightSPerPath;
        private MultiPathDataLogContainer<long> linesRecived;
        private MultiPathDataLogContainer<long> BadDataCounterZeroFlowTest;
        private MultiPathDataLogContainer<long> LineCounterZeroFlowTest;
        private MultiPathDataLogContainer<List<double>> AmplitudeValuesUp;
        private MultiPathDataLogContainer<List<double>> AmplitudeValuesDown;
        private MultiPathDataLogContainer<List<double>> DeltaTimeOfFlightAverage;
        private MultiPathDataLogContainer<CalibrationRecord> Decoded;




        /// <summary>
        /// Opens the streaming port only when it is closed. A true result means the port is open
        /// after the call.
        /// </summary>
        public bool CheckStreamingPort()
        {
            if (!StreamingPort.IsOpen())
            {
                StreamingPort.Open();
            }
            return StreamingPort.IsOpen();
        }

        /// <summary>
        /// Same open-if-closed check for the request port.
        /// </summary>
        public bool CheckRequestPort()
        {
            if (!RequestPort.IsOpen())
            {
                RequestPort.Open();
            }
            return RequestPort.IsOpen();
        }

        /// <summary>
        /// Start Data recording
        /// </summary>
        /// <param name="zeroflowOffsetTestNumberOfLines">Sets the number of lines after the logging should stop</param>
        public void StartRecordData(int zeroflowOffsetTestNumberOfLines = 0)
        {
            CurrentRecords.Clear();
            this.StreamingProtocol.OnRecordIsDecoded += StreamingProtocol_OnRecordIsDecoded;
            SyncStreamingBuffer(SyncMarkRecord.SM_Sync);
            
            this.ZeroflowOffsetTestNumberOfLines = zeroflowOffsetTestNumberOfLines;
        }

        internal void DataLog(string text)
        {
            logContent.Add(text);
        }

        private void StreamingProtocol_OnRecordIsDecoded(object sender, Jaltelio.Common.Hardware.Interfaces.Protocols.ProtocolCore.EventArguments.BaseDataEventArgs e)
        {
            try
            {
                if (e is CalibDataEventArgs)
                {
                    CalibDataEventArgs calibArgs = (CalibDataEventArgs)e;


                    CalibrationRecord record = calibArgs.CalibChl;

                    // Raw data for slot 10, channel 2 is logged whether or not logZeroFlow or
                    // logAmpTest is set.
                    if (Slot == 10 && record.Channel == 2)
                    {
                        string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ff ");
                        DataLog(time + " " + calibArgs.RawData + "\n");
                    }


                    // Converts seconds to microseconds: 4.5e-5 s becomes 45.0.
                    double totalTimeOfFlightUs = record.TotalTimeOfFlightS * 1000000;

                    // From here on record holds mV, e.g. 0.35 V becomes 350. The record is queued and
                    // stored in Decoded below with these values.
                    record.AmplitudeUpV = record.AmplitudeUpV * 1000; //Convert to mV
                    record.AmplitudeDownV = record.AmplitudeDownV * 1000; //Convert to mV
                    CurrentRecords.Enqueue(record);
                    if (logZeroFlow ||logAmpTest)
                    {
                        string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ff ");
                        DataLog(time + " " + calibArgs.RawData + "\n");
                    }

                    // Channels count from 1 and containers from 0, so channel 3 lands in index 2.
                    ushort index = (ushort)(calibArgs.CalibChl.Channel - 1);
                    // IsValid decides whether a record is counted at all. The Validation code
                    // below then splits counted records into good and bad lines.
                    if (calibArgs.CalibChl.IsValid)
                    {
                        this.linesRecived.Update(index, this.linesRecived.Get(index) + 1);

                        // The list is copied, extended and written back through Update rather than
                        // appended to the stored list.
                        if (logAmpTest)
                        {
                            DataLog(String.Format("Add {0} for chnl {1}\n", totalTimeOfFlightUs, index));
                            var times = this.listOfTotalTimeOfFlightSPerPath.Get(index).ToList();
                            times.Add(totalTimeOfFlightUs);
                            this.listOfTotalTimeOfFlightSPerPath.Update(index, times);
                        }

                        //Count number of received lines
                        bool done = true;
                        for (int i = 0; i < this.LineCounterZeroFlowTest.GetPathCount(); i++)
                        {
                            if (LineCounterZeroFlowTest.Get(i) < ZeroflowOffsetTestNumberOfLines) done = false;
                        }

                        // The check runs before this record is counted. The record that completes
                        // the last path is therefore still counted, and the next valid record
                        // clears both indicators. Paths that reach the target early keep counting
                        // until then.
                        if (done)
                        {
                            this.CalculationIndicatorZeroFlowTest = false;
                            this.LoggingIndicatorZeroFlowTest = false;
                        }
                        if (this.CalculationIndicatorZeroFlowTest)
                        {
                            //Count only valid records
                            if (calibArgs.CalibChl.Validation == 0)
                            {
                                AmplitudeValuesUp.Get(index).Add(calibArgs.CalibChl.AmplitudeUpV);
                                AmplitudeValuesDown.Get(index).Add(calibArgs.CalibChl.AmplitudeDownV);
                                DeltaTimeOfFlightAverage.Get(index).Add(calibArgs.CalibChl.DeltaTimeOfFlightS);

                                this.LineCounterZeroFlowTest.Update(index, this.LineCounterZeroFlowTest.Get(index) + 1);
                            }
                            else
                            {
                                // A record that passes IsValid but has a nonzero Validation code
                                // only raises that path's bad-data count. It adds no amplitude or
                                // delta values.
                                this.BadDataCounterZeroFlowTest.Update(index, this.BadDataCounterZeroFlowTest.Get(index) + 1);
                            }

                        }
                    }
                    // Stored for every calibration record, valid or not, after the mV scaling of
                    // record.
                    Decoded.Update(index, record);
                }
            }
            catch (Exception ex)
            {
                DataLog(String.Format("Exception occur {0}\n", ex));
            }

        }

        /// <summary>
        /// Stop Data Recording
        /// </summary>
        public void StopRecordData()
        {
            this.StreamingProtocol.OnRecordIsDecoded -= StreamingProtocol_OnRecordIsDecoded;
            SyncStreamingBuffer(SyncMarkRecord.SM_NoSync);
        }

        /// <summary>
        /// Refuses to send the flush marker when no streaming port is set and throws
        /// ApplicationException instead.
        /// </summary>
        internal void Flush()
        {
            if (this.StreamingPort == null)
            {
                throw new ApplicationException("Synchronization not possible due to undefined streaming port");
            }
            SyncStreamingBuffer(SyncMarkRecord.SM_Flush);
        }


        /// <summary>
        /// Tries up to nine times, since retrys counts from 8 down to 0. A false result waits 1500
        /// ms before the next try, while an exception is logged and retried at once. Returns false
        /// only when every attempt failed, after up to 13.5 s of waiting.
        /// </summary>
        public bool WriteRegisterUnsafe<T>(string reg, T value)
        {
            int retrys = 8;
            while (retrys >= 0)
            {
                try
                {
                    if (base.WriteRegister<T>(reg, value, true, false, 4)) return true;
                    Thread.Sleep(4 * 375);
                }
                catch (Exception e)
                {
                    WriteLog(string.Format("Can not WriteRegisterUnsafe retry left: {0}, message: {1}", retrys, e.Message));
                }
                retrys -= 1;
            }
            return false;
        }


        /// <summary>
        /// Same retry rules as WriteRegisterUnsafe. The only difference is true instead of false as
        /// the fourth argument to the base WriteRegister.
        /// </summary>
        public bool WriteRegisterSafe<T>(string reg, T value)
        {
            int retrys = 8;
            while (retrys >= 0)
            {
                try
                {
                    if (base.WriteRegister<T>(reg, value, true, true, 4)) return true;
                    Thread.Sleep(4 * 375);
                }
                catch (Exception e)
                {
                    WriteLog(string.Format("Can not WriteRegisterUnsafe retry left: {0}, message: {1}", retrys, e.Message));
                }
                retrys -= 1;
            }
            return false;
        }

        /// <summary>
        /// Returns the first read that does not throw. After each failure, including the last, it
        /// logs and waits 1500 ms, for nine attempts in all. When every attempt fails, it throws
        /// ApplicationException with the last exception's message.
        /// </summary>
        public byte[] ReadRegister(string reg)
        {
            int retrys = 8;
            Exception exception = null;
            while (retrys >= 0)
            {
                try
                {
                    return base.ReadRegister(reg, null, 4);
                }
                catch (Exception e)
                {
                    exception = e;
                    WriteLog(string.Format("Can not WriteRegisterUnsafe retry left: {0}, message: {1}", retrys, e.Message));
                }

                Thread.Sleep(4 * 375);
                retrys -= 1;
            }
            if (exception == null)
            {
                throw new ApplicationException("something went totally wrong on ReadRegister. no Exception found");
            }
            throw new ApplicationException("something went wrong on ReadRegister.Message" + exception.Message);
        }
    }
}
