/*
 * Extends GenesisMeter with calibration-record streaming and retrying register access for the
 * pre-adjustment tests. A constructor runs the base port setup and then Setup, which resets the
 * register mirrors and allocates per-path containers sized by the path count. StartRecordData
 * subscribes the decode handler and switches the stream to calibration records. Each decoded
 * record is then scaled, queued, counted per path and, while the zero-flow calculation flag is
 * set, collected into amplitude and delta time-of-flight lists until every path reaches the
 * requested line count. StopRecordData detaches the handler, and the read and write helpers retry
 * up to 13 times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.EventArguments;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.CordonerPlatform;
using CmnConts = Jaltelio.Common.CommonCore.Consts;
using Logic.ProductionToProductMapper.Cordonel;
using Common.Logic.SoftwareAccessHelper;
using CordonelPreadjustmentUi.Helper;
using Helper = CordonelPreadjustmentUi.Helper;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

namespace CordonelPreadjustmentUi
{
	public class ZeroFlowGenesisMeter : GenesisMeter
	{
		
		private CultureInfo GlobalCulture { get; set; }

		public byte Gp30LastByte { get; set; }
		private byte[] GP30LastRegister { get; set; }

		public void SetGP30LastRegister(byte[] data)
        {
			GP30LastRegister = data;
        }
		private byte GP30LastPayloadLsb { get; set; }
		public byte GP30LastCommand { get; set; }
		private byte GP30RXPayload { get; set; }
		private bool GP30RequestStarted { get; set; }
		private bool GP30RequestFailed  { get; set; }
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
		private UInt16 CalibrationFactorPath0 { get; set; }
		private UInt16 CalibrationFactorPath1 { get; set; }
		private UInt16 CalibrationFactorPath2 { get; set; }
		private Int32 ZeroOffsetPath0 { get; set; }
		private Int32 ZeroOffsetPath1 { get; set; }
		private Int32 ZeroOffsetPath2 { get; set; }
		private byte LedMode { get; set; }
		
		private byte UpdatePeriode { get; set; }
		private byte FirstHitShift { get; set; }
		private uint ToFTempCalibrate { get; set; }
		private Int32 ToFTempOffsetPath0 { get; set; }
		private Int32 ToFTempOffsetPath1 { get; set; }
		private Int32 ToFTempOffsetPath2 { get; set; }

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
		public int MeterNumber { get; set; }
		public bool MeterSelected;
		private byte MeterSize { get; set; }

		private bool logZeroFlow = false;
		public bool logAmpTest = false;

		/// <summary>
		/// Cleared once every path has reached ZeroflowOffsetTestNumberOfLines; while it is set,
		/// valid records are collected into the amplitude and delta lists.
		/// </summary>
		public bool CalculationIndicatorZeroFlowTest { get; private set; }

		public bool LoggingIndicatorZeroFlowTest { get; private set; }

		/// <summary>
		/// Per-path lists of total time-of-flight values in microseconds, appended to only while
		/// logAmpTest is set.
		/// </summary>
		public Helper.ActivityCheckMultiPathDataLogContainer<List<double>> listOfTotalTimeOfFlightSPerPath;
																											
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<long> linesRecived;

		public Logic.ProductionToProductMapper.Cordonel.CalibrationResult calibrationResult= new Logic.ProductionToProductMapper.Cordonel.CalibrationResult();

		/// <summary>
		/// Receives every decoded calibration record, valid or not, after amplitude scaling;
		/// StartRecordData empties it.
		/// </summary>
		public ConcurrentQueue<CalibrationRecord> CurrentRecords = new ConcurrentQueue<CalibrationRecord>();

		/// <summary>
		/// Per-path line target for the zero-flow collection, set by StartRecordData.
		/// </summary>
		public long ZeroflowOffsetTestNumberOfLines { get; private set; }
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<long> BadDataCounterZeroFlowTest;
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<long> LineCounterZeroFlowTest;
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<List<double>>AmplitudeValuesUp;
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<List<double>> AmplitudeValuesDown;
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<List<double>> DeltaTimeOfFlightAverage;
		private CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<CalibrationRecord> Decoded;
		private List<string> logContent = new List<string>();

		


		/// <summary>
		/// Loads the port settings for the slot from the config file, then allocates per-path state
		/// and enables the register watch service at the configured URL.
		/// </summary>
		public ZeroFlowGenesisMeter(int Slot, int PathsCount = 3, bool ignorCurruptdata = true) : base()
		{ 
			SetupFromConfigFile(Slot, ignorCurruptdata);
			Setup(PathsCount);
			_configuration.UseRegisterWatchService = true;
			_configuration.RegisterWatchServiceUrl = Jaltelio.Common.CommonCore.Configuration.ServiceUrls.RegisterWatchServiceUrl();
		}

		/// <summary>
		/// Takes explicit port configurations instead of the config file; unlike the other
		/// constructor, it enables the register watch service without setting its URL here.
		/// </summary>
		public ZeroFlowGenesisMeter(int Slot, int PathsCount, PortConfig request, PortConfig streaming, bool ignoreCurrptData)
		{
			SetupGenesisMeter(Slot, request, streaming, ignoreCurrptData);
			Setup(PathsCount);
			_configuration.UseRegisterWatchService = true;
		}

		/// <summary>
		/// Copies the base Slot into MeterNumber, so it runs after the base setup call in both
		/// constructors. Each per-path container is sized by PathsCount, and the path indexes used
		/// later are the channel number minus one.
		/// </summary>
		private void Setup(int PathsCount)
		{
			base.LogRawData(true);
			GP30LastRegister = new byte[2];
			GP30LastPayloadLsb = 0;
			GP30LastCommand = 0;
			GP30RXPayload = 0;
			GP30RequestStarted = false;
			GP30RequestFailed = false;
			GP30RequestGotAnswer = false;
			FirstHitLevelUpPath0 = 0;
			FirstHitLevelUpPath1 = 0;
			FirstHitLevelUpPath2 = 0;
			FirstHitLevelDownPath0 = 0;
			FirstHitLevelDownPath1 = 0;
			FirstHitLevelDownPath2 = 0;
			Starthit = 0;
			Amplitude = 0;
			Samplerate = 0;
			CalibrationFactorPath0 = 0;
			CalibrationFactorPath1 = 0;
			CalibrationFactorPath2 = 0;
			ZeroOffsetPath0 = 0;
			ZeroOffsetPath1 = 0;
			ZeroOffsetPath2 = 0;
			LedMode = 0;
			MeterNumber = Slot;
			GlobalCulture = CultureInfo.CreateSpecificCulture("en-US");
			Gp30LastByte = 0;
            linesRecived = new Helper.MultiPathDataLogContainer<long>(PathsCount);

            listOfTotalTimeOfFlightSPerPath = new Helper.ActivityCheckMultiPathDataLogContainer<List<double>>(PathsCount);
			listOfTotalTimeOfFlightSPerPath.Update(null, new List<double>());
			BadDataCounterZeroFlowTest = new Helper.MultiPathDataLogContainer<long>(PathsCount);
			LineCounterZeroFlowTest = new CordonelPreadjustmentUi.Helper.MultiPathDataLogContainer<long>(PathsCount);
			AmplitudeValuesUp = new Helper.MultiPathDataLogContainer<List<double>>(PathsCount);
			AmplitudeValuesDown = new Helper.MultiPathDataLogContainer<List<double>>(PathsCount);
			DeltaTimeOfFlightAverage = new Helper.MultiPathDataLogContainer<List<double>>(PathsCount);
			Decoded = new Helper.MultiPathDataLogContainer<CalibrationRecord>(PathsCount);
		}

		/// <summary>
		/// Opens the port only if it is closed and reports the state afterwards, so true means the
		/// port is open now, whether or not it was opened here.
		/// </summary>
		public bool CheckStreamingPort()
        {
			if (!StreamingPort.IsOpen())
            {
				StreamingPort.Open();
            }
			return StreamingPort.IsOpen();
        }

		public bool CheckRequestPort()
        {
			if (!RequestPort.IsOpen())
			{
                RequestPort.Open();
			}
			return RequestPort.IsOpen();
		}

		/// <summary>
		/// Pair each call with StopRecordData, because every += adds another handler and a second
		/// start without a stop would process each record twice. A line target of 0 means the
		/// zero-flow completion check is met at once.
		/// </summary>
		public void StartRecordData(int zeroflowOffsetTestNumberOfLines = 0)
		{
            // The queue is emptied before subscribing so that records from an earlier run are not
            // mixed in.
            CurrentRecords.Clear();
            StreamingProtocol.OnRecordIsDecoded += StreamingProtocol_OnRecordIsDecoded;
			SyncStreamingBuffer(CmnConts.SyncMarkRecord.CalibrationRecord);
			ZeroflowOffsetTestNumberOfLines = zeroflowOffsetTestNumberOfLines;
		}

		internal void DataLog(string text)
		{
			logContent.Add(text);
		}

		private void StreamingProtocol_OnRecordIsDecoded(object sender, BaseDataEventArgs e)
		{
			try
			{
                if (e is CalibDataEventArgs)
                {
                    CalibDataEventArgs args = (CalibDataEventArgs)e;
                    var calibData = args.CalibChl;
					// Raw data for channel 2 of slot 10 is logged regardless of the logZeroFlow
					// and logAmpTest flags; the ff format gives hundredths of a second.
					if (Slot == 10 && calibData.Channel == 2)
					{
						var datestr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ff ");
						DataLog(datestr+" "+args.RawData+"\n");
					}
                    

                    // Total time of flight is converted from seconds to microseconds, so 0.000042
                    // s gives 42; the delta value is copied unscaled.
                    double totalTimeOfFlightUs = calibData.TotalTimeOfFlightS * 1000 * 1000;
                    double deltaTimeOfFlightUs = calibData.DeltaTimeOfFlightS;
                    // Amplitudes are scaled from volts to millivolts before the record is queued
                    // in CurrentRecords, so queue readers only see millivolts.
                    calibData.AmplitudeUpV = calibData.AmplitudeUpV * 1000;
                    calibData.AmplitudeDownV = calibData.AmplitudeDownV * 1000;
                    CurrentRecords.Enqueue(calibData);

                    if (logZeroFlow || logAmpTest)
                    {
						var datestr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ff ");
						DataLog(datestr + " " + args.RawData + "\n");
                    }

                    // Channel 1 maps to path index 0 and channel 3 to index 2 in every per-path
                    // container.
                    ushort path = (ushort)(args.CalibChl.Channel-1);
                    if (args.CalibChl.IsValid)
                    {
                        // Only valid records count toward linesRecived; invalid ones still reach
                        // the queue and Decoded.
                        linesRecived.Update(path, linesRecived.Get(path) + 1);

                        if (logAmpTest)
                        {
                            DataLog($"Add {totalTimeOfFlightUs} for chnl {path}\n");
                            // The stored list is copied, extended and written back, so the
                            // container holds a new list rather than one changed in place.
                            var totalTimeOfFlightList = listOfTotalTimeOfFlightSPerPath.Get(path).ToList();
                            totalTimeOfFlightList.Add(totalTimeOfFlightUs);
                            listOfTotalTimeOfFlightSPerPath.Update(path, totalTimeOfFlightList);
                        }

						// The completion check runs before the current record is counted. With a
						// target of 2 and counts 1, 2, 2, a path 0 record finds done false and
						// raises path 0 to 2; the next valid record finds done true, clears both
						// indicators and is not collected.
						bool done = true;
						for (int path1 = 0; path1 < LineCounterZeroFlowTest.GetPathCount(); path1++)
                        {
                            if (LineCounterZeroFlowTest.Get(path1) < ZeroflowOffsetTestNumberOfLines)
                            {
                                done = false;
                            }

                        }
						if (done)
                        {
							CalculationIndicatorZeroFlowTest = false;
							LoggingIndicatorZeroFlowTest = false;
						}

                        if (CalculationIndicatorZeroFlowTest)
                        {
                            // Records with validation 0 feed the per-path amplitude and delta
                            // lists and the line counter; any other validation value only raises
                            // the bad-data counter for that path.
                            if (args.CalibChl.Validation == 0)
                            {
                                AmplitudeValuesUp.Get(path).Add(args.CalibChl.AmplitudeUpV);
                                AmplitudeValuesDown.Get(path).Add(args.CalibChl.AmplitudeDownV);
								DeltaTimeOfFlightAverage.Get(path).Add(args.CalibChl.DeltaTimeOfFlightS);
                                LineCounterZeroFlowTest.Update(path, LineCounterZeroFlowTest.Get(path) + 1);
                            }
                            else
                            {
                                BadDataCounterZeroFlowTest.Update(path, BadDataCounterZeroFlowTest.Get(path) + 1);
                            }
                        }
                    }

                    
                    // Decoded keeps only the latest record per path, whether valid or not.
                    Decoded.Update((ushort)path, calibData);
                }
            }
			catch (Exception ex)
			{
				// The exception is logged together with the event args and swallowed, so it does
				// not propagate back into the streaming protocol.
				DataLog(string.Format("Exception occur {0} {1}\n", e, ex));
			}
		}

		/// <summary>
		/// The handler is detached before the sync mark is reset, so records decoded after this
		/// call are neither queued nor counted.
		/// </summary>
		public void StopRecordData()
		{
			StreamingProtocol.OnRecordIsDecoded -= StreamingProtocol_OnRecordIsDecoded;
			SyncStreamingBuffer(CmnConts.SyncMarkRecord.None);
		}

		internal void Flush()
		{
			// Without a streaming port, an ApplicationException is thrown before any sync request
			// is sent.
			if (this.StreamingPort == null)
			{
				throw new ApplicationException("Synchronization not possible due to undefined streaming port");
			}

			SyncStreamingBuffer(CmnConts.SyncMarkRecord.Flush);
		}

		/// <summary>
		/// Retry starts at 12 and the loop runs down to 0, so there are at most 13 attempts. A
		/// false result waits 1.5 s before the next try, while an exception is only logged and
		/// retried at once; 13 false results therefore take about 19.5 s before false is returned.
		/// </summary>
		public bool WriteRegisterUnsafe<T>(string reg, T value)
		{
			int retry = 12;
			while (retry >= 0)
			{
				try
				{
					var result = base.WriteRegister(reg, value, true, false);
					if (result)
                    {
						return result;
                    }
					else
					{
						Thread.Sleep(1500);
					}
				}
				catch(Exception e)
                {
					WriteLog($"Can not WriteRegisterUnsafe retry left: {retry}, message: {e.Message}");

				}
				retry--;
			}
			return false;
		}
		/// <summary>
		/// Uses the same retry scheme as WriteRegisterUnsafe; the only difference is the last
		/// argument passed to base.WriteRegister, which is true here.
		/// </summary>
		public bool WriteRegisterSafe<T>(string reg, T value)
		{
			int retry = 12;
			while (retry >= 0)
			{
				try
				{
					var result = base.WriteRegister(reg, value, true, true);
					if (result)
					{
						return result;
					}
					else
					{
						Thread.Sleep(1500);
					}
				}
				catch (Exception e)
				{
					WriteLog($"Can not WriteRegisterUnsafe retry left: {retry}, message: {e.Message}");

				}
				retry--;
			}
			return false;
		}

		/// <summary>
		/// Wraps the base ReadRegister in retries and returns the first successful read. Each
		/// exception is logged and followed by a 1.5 s pause, and after 13 failed attempts an
		/// ApplicationException carrying only the last error's message is thrown.
		/// </summary>
		public byte[] ReadRegister(string reg)
        {
			int retry = 12;
			Exception exception = null;
			while (retry >= 0)
			{
				byte[] registerData = null;
				try
				{
					registerData = base.ReadRegister(reg);
					return registerData;
				}
				catch (Exception e)
				{
					exception = e;
					WriteLog($"Can not WriteRegisterUnsafe retry left: {retry}, message: {e.Message}");
				}
				Thread.Sleep(1500);
				retry--;
			}
			if (exception == null)
            {
				throw new ApplicationException("something went totally wrong on ReadRegister. no Exception found");
            }
			throw new ApplicationException("something went wrong on ReadRegister.Message" + exception.Message);
		}
	}
}
