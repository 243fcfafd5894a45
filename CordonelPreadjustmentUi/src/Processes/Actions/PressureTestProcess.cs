/*
 * Creates one unstarted Task<bool> for each enabled meter that reports a pressure sensor. Each
 * task samples the meter's pressure several times, averages the samples and checks the average
 * against the span of readings from the enabled reference temp meters. It then posts the result in
 * bar to a web service. The test specification (sample count and interval) is fetched once, and
 * the reference span is read once, both at the first meter that needs them. A meter gets no task
 * when it has no sensor, the specification is missing or no reference reading exists. A task
 * returns false if posting fails, otherwise whether the average was in range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.ReadData;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;

namespace CordonelPreadjustmentUi.Processes.Actions
{
    public class PressureTestProcess : BaseProcess
    {
        private const string PRESSURE_PRESENT = "METROLOGYASST_PressurePresent";
        private const string PRESSURE_MEASURE = "METROLOGYASST_PressureMeasure";

        public PressureTestProcess(string processName, PreAdjustmentControl.StatusPanelItems panelState,
            string performMessage, string failedMessage, int? expectedTimeS) : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        { }

        public override List<Task> StartWork()
        {
            List<Task> lstTasks = new List<Task>();
            PressureTestSpecification pressureTestSpecification = null;
            bool wasSpecLoaded = false;

            var pp = CurrentProcessProgress;
            // Null means the reference span has not been read yet; int.MaxValue after reading
            // means no reference meter supplied a value.
            int? minPressureReferenzValue = null, maxPressureReferenzValue = null;
            foreach (var meterStateControl in MeterStateCtls)
            {
                if (!meterStateControl.IsEnabled)
                    continue;

                var meter = meterStateControl.Meter;
                var bytePressurePresent = meter.ReadRegister(PRESSURE_PRESENT);
                bool isPressurePresent = RegisterConverter.ByteArrayToValue<bool>(bytePressurePresent);
                if (!isPressurePresent)
                {
                    pp.DebugMessage("Watermeter has no pressure sensor!", meterStateControl.Slot, "DC", meter.PcbId);
                    continue;
                }

                // wasSpecLoaded allows only one fetch even if it returns null; later meters then
                // skip at the null check below without fetching again.
                if (pressureTestSpecification == null && !wasSpecLoaded)
                {
                    wasSpecLoaded = true;
                    pressureTestSpecification = LoadPressureTestSpecification();
                }

                if (pressureTestSpecification == null)
                {
                    pp.DebugMessage("Test specification could not be loaded properly!", meterStateControl.Slot, "DC", meter.PcbId);
                    continue;
                }


                // Only the first meter that gets this far reads the references; every later meter
                // and every task reuse the same min/max.
                if (minPressureReferenzValue == null)
                {
                    // Sentinels let the first reading set both bounds, e.g. readings 101300 and
                    // 101500 give min 101300 and max 101500.
                    minPressureReferenzValue = int.MaxValue;
                    maxPressureReferenzValue = int.MinValue;

                    //temp-flanges used?
                    if (pp.Setting.GetTempUseTempFlansh() || TempMeterStateCtls.Any(a => a.IsEnabled))
                    {
                        foreach (var tempMeterCtl in TempMeterStateCtls)
                        {
                            if (tempMeterCtl.IsEnabled)
                            {
                                // Each enabled reference meter gets the same write-1-then-read
                                // sequence on the measure register as the tested meters, with a
                                // login first if needed.
                                var wm = tempMeterCtl.Meter as ZeroFlowGenesisMeter;
                                wm.WriteRegister(PRESSURE_MEASURE, 1, true, false);
                                if (!wm.IsLoggedOn)
                                {
                                    wm.Login();
                                }
                                var referenceBytes = wm.ReadRegister(PRESSURE_MEASURE);
                                int pressureRef = RegisterConverter.ByteArrayToValue<Int32>(referenceBytes);

                                if (pressureRef < minPressureReferenzValue)
                                    minPressureReferenzValue = pressureRef;
                                if (pressureRef > maxPressureReferenzValue)
                                    maxPressureReferenzValue = pressureRef;
                            }
                        }
                    }
                }

                // Still int.MaxValue when the reference branch was skipped or no temp meter was
                // enabled, so every meter is skipped in that case.
                if (minPressureReferenzValue == int.MaxValue)
                {
                    pp.DebugMessage("No referenz watermeter found!", meterStateControl.Slot, "DC", meter.PcbId);
                    continue;
                }

                // The closure captures this iteration's meter and control, plus the shared
                // min/max, which are fixed by the time any task runs.
                Task<bool> task = new Task<bool>(() =>
                {
                    int[] values = new int[pressureTestSpecification.NumberOfMeasurements];
                    // E.g. 5 measurements at 2 s apart give four 2000 ms sleeps, roughly 8 s per
                    // meter plus register traffic.
                    int timeBetweenMeasuresInMs = pressureTestSpecification.TimeMeasurementsInS * 1000;
                    var testDate = DateTime.Now;

                    for (int i = 0; i < values.Length; i++)
                    {
                        meter.WriteRegister(PRESSURE_MEASURE, 1, true, false);
                        var pressureBytes = meter.ReadRegister(PRESSURE_MEASURE);
                        int pressure = RegisterConverter.ByteArrayToValue<Int32>(pressureBytes);

                        values[i] = pressure;
                        pp.DebugMessage($"Measure {i + 1}: {pressure}Pa", meterStateControl.Slot, "DC", meter.PcbId);

                        // No sleep after the last sample.
                        if (i < values.Length - 1)
                        {
                            Thread.Sleep(timeBetweenMeasuresInMs);
                        }
                    }

                    // Average of the int array is a double and the cast truncates.
                    // NumberOfMeasurements must be positive, because Average throws on an empty
                    // array and the task then faults.
                    var avgPressure = (int)values.Average();
                    var pressureInRange = (minPressureReferenzValue <= avgPressure && avgPressure <= maxPressureReferenzValue);
                    // Pascal to bar, e.g. 150000 Pa gives 1.5 bar.
                    float pressureBar = avgPressure / 100000f;

                    pp.DebugMessage($"Average pressure: {avgPressure}Pa", meterStateControl.Slot, "DC", meter.PcbId);
                    pp.DebugMessage($"Average pressure: {pressureBar}Bar", meterStateControl.Slot, "DC", meter.PcbId);

                    // The in-range decision uses pascals, but the bar value is what gets posted.
                    var postSuccess = PostPressureTestResult(meter.PcbId, pressureBar, pressureInRange, testDate);

                    if (!postSuccess)
                    {
                        pp.DebugMessage("Test result was not posted!", meterStateControl.Slot, "DC", meter.PcbId);
                        return false;
                    }

                    return pressureInRange;
                });

                lstTasks.Add(task);
            }

            return lstTasks;
        }

        /// <summary>
        /// Returns null on any failure of the request or the JSON deserialization, so the caller's
        /// null check covers both.
        /// </summary>
        private PressureTestSpecification LoadPressureTestSpecification()
        {
            try
            {
                var url = $@"{Jaltelio.Common.CommonCore.Configuration.ServiceUrls.GetPressureSensorSpecificationURL}";
                var result = LocalWebRequest.GetRequest(url);
                return JsonConvert.DeserializeObject<PressureTestSpecification>(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// pcbId is sent as null when the text is not an integer, e.g. "12345" becomes 12345 and
        /// "A1" becomes null. Any exception yields false; otherwise the result is whatever
        /// PostRequestAsync reports.
        /// </summary>
        private bool PostPressureTestResult(string pcbIdText, float avgPressure, bool passed, DateTime testDate)
        {
            try
            {
                var url = $@"{Jaltelio.Common.CommonCore.Configuration.ServiceUrls.PostPressureSensorResultURL}";

                int? pcbId = null;
                if (int.TryParse(pcbIdText, out int nonNullablePcbId))
                {
                    pcbId = nonNullablePcbId;
                }

                // The anonymous object's property names become the JSON body field names.
                var resultBody = new
                {
                    pcbId,
                    avgPressure,
                    passed,
                    testDate
                };

                return LocalWebRequest.PostRequestAsync(url, null, resultBody);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Filled by JSON deserialization, so the property names must match the fields the
    /// specification service returns.
    /// </summary>
    class PressureTestSpecification
    {
        public int NumberOfMeasurements { get; set; }
        public int TimeMeasurementsInS { get; set; }
        public float MaxDeviationInBar { get; set; }
    }
}
