/*
 * Runs the temperature calibration step. On the calling thread it counts down the offset settling
 * time and obtains a reference temperature, either as the mean of at least two valid flange
 * readings or through a PLC request or manual selection, then pushes it to every enabled meter
 * control. It returns one unstarted task that runs a sub-task per enabled meter in parallel. Each
 * sub-task writes the reference to the meter's calibration register, runs a ten-second activity
 * check, compares the meter's averaged reading with the reference, reads the time-of-flight
 * offsets and starts a temperature watch. Once all sub-tasks finish, failed ones are reported per
 * meter through CheckAbort.
 */
namespace CordonelPreadjustmentUi.Processes.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using global::Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
    using global::Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;

    using global::CordonelPreadjustmentUi.Processes.Itinerary;

    using global::Jaltelio.Common.Ui.CordonelPreadjustmentUi;
    using global::Jaltelio.Common.Ui.CordonelPreadjustmentUi.Helper.Extensions;

    using PreAdjustmentControl;

    public class TemperatureCalibrationProcess : BaseProcess
    {
        #region Constructors and Destructors

        public TemperatureCalibrationProcess(
            string processName,
            StatusPanelItems panelState,
            string performMessage,
            string failedMessage,
            int? expectedTimeS)
            : base(processName, panelState, performMessage, failedMessage, expectedTimeS)
        {
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The waiting and temperature acquisition in doWorkProcess run before this returns, so the
        /// caller is blocked at least for the settling countdown.
        /// </summary>
        public override List<Task> StartWork()
        {
            return this.doWorkProcess(this.CurrentProcessProgress);
        }

        #endregion

        #region Methods

        private List<Task> doWorkProcess(ProcessProgress pp)
        {
            // Counts down inclusively at one second per step: a settling time of 3 shows 3, 2, 1,
            // 0 and blocks for about four seconds, while a negative value skips the loop.
            for (var i = pp.Setting.OffsetTestSettlingTime; i >= 0; i--)
            {
                // Schleife für offset wartezeit anzeige
                pp.StatusLabel = PredefinedMessages.ZeroflowOffsetWaitForSettling(
                                     pp.Setting.Culture) + i.ToString(pp.Setting.Culture);
                Thread.Sleep(1000);
            }

            // Nur aktivierte NG behandeln
            var MetersToProcess =
                this.MeterStateCtls.Where(e => e.IsEnabled).ToList(); // All enabled Metercontrols
            var taskList = new List<Task>();

            pp.StatusLabel = PredefinedMessages.WaitUntilTemperatureAcquisitionFinished(pp.Setting.Culture);

            // Check TempFlansh 
            var flanschUsed = false;
            // Taken when the settings ask for flanges or any flange control is enabled. This block
            // either sets flanschUsed to true or throws, so the manual path below runs only when
            // this condition is false.
            if (pp.Setting.GetTempUseTempFlansh()
                || this.TempMeterStateCtls.Any(a => a.IsEnabled))
            {
                flanschUsed = false;
                decimal tempMiddle = 0;
                var flanschCounter = 0;

                // only enabled flansche 
                var flanschToChec = this.TempMeterStateCtls.Where(a => a.IsEnabled).ToList();
                // Readings of 5 or below and readings of exactly 25 are left out of the mean.
                // Example: 20.4, 20.6 and 25 give a count of 2 and a mean of 20.5.
                foreach (var candidate in flanschToChec)
                {
                    var fValue = candidate.GetTemperature();
                    if (fValue > 5 && fValue != 25)
                    {
                        tempMiddle = tempMiddle + candidate.GetTemperature();
                        flanschCounter++;
                        flanschUsed = true; // at least one flansh found --> flansh used
                    }
                }

                // Wenn Flansche verwendet werden: Flanschauslesung überprüfen (muss mindestens 2 liefern)
                // sonst: ApplicationException (wird von globalem Exception-Filter abgefangen)
                if (flanschCounter <= 1)
                {
                    // The message box blocks until dismissed, and only then is the exception
                    // thrown.
                    MessageBox.Show("Fehler beim auslesen der TemperaturFlansche.");
                    throw new ApplicationException("No TempFlansch");
                }

                // Alle Flanschwerte vorliegend , berechne Temperatur von FlanschMittelWert
                tempMiddle = tempMiddle / flanschCounter; // Mittelwert 
                foreach (var meterctl in MetersToProcess)
                {
                    // Alle aktuell betriebenen übernehmen den gemittelten Wert
                    meterctl.SetTemperature(tempMiddle, true);
                }

                // Neuen Wert senden  (Kein Aufheizen)
                pp.RequestTemperatur();

                // Keeps polling every five seconds for as long as no test bench temperature has
                // been pushed.
                while (!pp.PushedTestBenchTemp.HasValue)
                {
                    Thread.Sleep(5000);
                }

                foreach (var mct in MetersToProcess)
                {
                    // A PLC value more than 2 degrees from the flange mean only shows a warning,
                    // and processing continues. Example: 22.9 pushed against a mean of 20.5
                    // differs by 2.4 and warns.
                    if (Math.Abs(Convert.ToDecimal(pp.PushedTestBenchTemp.Value) - tempMiddle) > 2) 
                    {
                        MessageBox.Show("Abweichung von SPS zu Flansch gößer als 2°C" );
                    }

                    // The pushed PLC temperature is logged for each meter whether or not the
                    // warning appeared.
                    mct.Meter.calibrationResult.AddAdditionalLog(
                       "SPS Temp",
                        (Convert.ToDecimal(pp.PushedTestBenchTemp.Value)).ToString());

                }
            }

            if (!flanschUsed)
            {
                // TempFlansche nicht vorhanden 
                // TempMeterStateCtls == Radiobutten zur temperaturauswahl 
                // Manuelle Temperaturwahl
                foreach (var meterctl in MetersToProcess)
                {
                    // Meters start at zero, a value the sub-tasks reject, so each meter needs a
                    // temperature from the selection, the handler below or the PLC value set
                    // inside the task.
                    meterctl.SetTemperature(decimal.Zero, true);
                }

                // Temp für det. SPS Temp Darstellung setzen
                if (pp.Setting.GetTempUsePtOverSps())
                    pp.RequestTemperatur();
                else
                    pp.RequestTempretureSelection();

                // Blocks in five-second steps until a temperature has been selected.
                while (!pp.TempretureSelected)
                {
                    Thread.Sleep(5000);
                }

                foreach (var tempMeterStateCtl in this.TempMeterStateCtls)
                {             
                    // Any change on any flange control recomputes the mean over all flange
                    // controls, enabled or not, and gives it to every enabled meter. Count is at
                    // least one whenever this runs, because the handler is attached to a member of
                    // that list.
                    tempMeterStateCtl.OnTempretureChangedHandler += delegate (object sender, EventArgsDecimal d)
                    {
                        decimal sumOfTemperatures = 0;
                        foreach (var tempCtl in this.TempMeterStateCtls)
                        {                       
                            sumOfTemperatures += tempCtl.GetTemperature();
                        }

                        sumOfTemperatures = sumOfTemperatures / this.TempMeterStateCtls.Count;
                        foreach (var metrctrl in MetersToProcess)
                        {
                            metrctrl.SetTemperature(sumOfTemperatures, true);
                        }
                    };
                }
            }

            pp.DebugMessage($"Performing {this.ProcessName} procedure");

            // TaskList um TestBenchs abzuarbeiten
            taskList.Add(
                new Task<bool>(
                    () =>
                        {
                            // With PT-over-SPS configured and a pushed value present, the PLC
                            // temperature replaces whatever the meters held, including a flange
                            // mean.
                            if (pp.Setting.GetTempUsePtOverSps() && pp.PushedTestBenchTemp.HasValue)
                            {
                                foreach (var tct in MetersToProcess)
                                {
                                    tct.SetTemperature(Convert.ToDecimal(pp.PushedTestBenchTemp.Value), true);
                                }
                            }

                            var putTempSubTasks = new List<Task<bool>>();

                            // Temp Eingabe ausgrauen 
                            foreach (var disableTct in MetersToProcess)
                            {
                                disableTct.DisableTemperatureinput(true);
                            }

                            foreach (var tempMeterCtl in this.TempMeterStateCtls)
                            {
                                tempMeterCtl.DisableTemperatureinput(true);
                            }

                            // Sub-tasks are added in MetersToProcess order, and the result loop
                            // below relies on that to map each sub-task back to its meter.
                            foreach (var meterctl in MetersToProcess)
                            {
                                // Separate Task 
                                putTempSubTasks.Add(
                                    new Task<bool>(
                                        () =>
                                            {
                                                // The values 25, 1 and 0 fail the meter before any
                                                // register is written.
                                                var referenceTemp = meterctl.GetTemperature();
                                                // Wenn keine Temperatur dann ist der ausgewählte RadioButton der default wert
                                                if (referenceTemp == 25 || referenceTemp == 1 || referenceTemp == 0)
                                                {
                                                    pp.DebugMessage(
                                                        "Temperature check failed - default",
                                                        meterctl.Meter.Slot,
                                                        "APP",
                                                        meterctl.Meter.PcbId);
                                                    return false;
                                                }

                                                // TempFloat to U16 
                                                var tempRegisterValue = (uint)(referenceTemp * 4096);

                                                pp.StatusLabel =
                                                    PredefinedMessages.WaitUntilRegisterWriteFinished(
                                                        pp.Setting.Culture);

                                                var success = this.WriteRegisterSafe(
                                                    meterctl.Meter,
                                                    "Temperature calibration",
                                                    Register.Genesisflow.ToFTempCalibrate,
                                                    tempRegisterValue,
                                                    false);
                                                if (this.CheckAbort(success, meterctl))
                                                {
                                                    return success;
                                                }

                                                // The register value and its source temperature are
                                                // logged only when CheckAbort let the write pass.
                                                meterctl.Meter.calibrationResult
                                                    .AddAdditionalLog(
                                                        "Temperature calibration Register",
                                                        tempRegisterValue.ToString());
                                                meterctl.Meter.calibrationResult.AddAdditionalLog(
                                                    "Temperature calibration Origin",
                                                    referenceTemp.ToString());

                                                // Zeit zum Erfassung 10s danach neue Daten holen
                                                meterctl.Meter.listOfTotalTimeOfFlightSPerPath
                                                    .Update(null, new List<double>());

                                                meterctl.Meter.CurrentRecords.Clear();

                                                // Temperatur ohne Fluss, also ohne AGC.
                                                // Deshalb bei ToF-Check ampLogging enablen.
                                                meterctl.Meter.logAmpTest = true;
                                                // Ten checks run one second apart, each given the
                                                // elapsed second, and the first one CheckAbort
                                                // rejects ends this meter.
                                                for (var second = 0; second < 10; second++)
                                                {
                                                    success = this.ActivityCheck(
                                                        pp,
                                                        meterctl.Meter.listOfTotalTimeOfFlightSPerPath,
                                                        second);
                                                    if (this.CheckAbort(success, meterctl))
                                                    {
                                                        pp.DebugMessage(
                                                            "Activity check failed",
                                                            meterctl.Meter.Slot,
                                                            "DC",
                                                            meterctl.Meter.PcbId);
                                                        return success;
                                                    }

                                                    pp.StatusLabel =
                                                        PredefinedMessages.WaitSeconds(
                                                            second,
                                                            pp.Setting.Culture) ?? "";
                                                    Thread.Sleep(1000);
                                                }

                                                // Record-List leeren
                                                meterctl.Meter.CurrentRecords.Clear();

                                                // Temperatur ohne Fluss, also ohne AGC.
                                                // Deshalb bei ToF-Check ampLogging enablen.
                                                meterctl.Meter.logAmpTest = true;

                                                // 1s warten, anschließend CalibrationRecords holen.
                                                Thread.Sleep(1000);

                                                // Liste von CalibrationRecords
                                                var tempRecords =
                                                    meterctl.Meter.CurrentRecords.ToList();

                                                // Mittelwert bilden der MeterTemperatur
                                                if (tempRecords.Any())
                                                {
                                                    // Mittelwert Meter, tempRecords
                                                    var meanTemp =
                                                        (decimal)tempRecords.Average(
                                                            a => a.TemperatureDegC);

                                                    // Example: a reference of 21.5 against a meter mean
                                                    // of 21.9 differs by 0.4, which fails with a limit
                                                    // of 0.3 and passes with 0.5.
                                                    if (Math.Abs(referenceTemp - meanTemp) > (decimal)pp.Setting.TempDeviationLimit)
                                                    {
                                                        pp.DebugMessage(
                                                            "Temperature check failed",
                                                            meterctl.Meter.Slot,
                                                            "APP",
                                                            meterctl.Meter.PcbId);
                                                        success = false;
                                                    }

                                                    if (this.CheckAbort(success, meterctl))
                                                    {
                                                        return success;
                                                    }

                                                    pp.DebugMessage(
                                                        "Temperature check OK",
                                                        meterctl.Meter.Slot,
                                                        "APP",
                                                        meterctl.Meter.PcbId);

                                                    // OffsetWert einlesen
                                                    if (pp.Setting.NumberOfPaths > 0)
                                                    {
                                                        // Offset registers are read for as many paths as
                                                        // configured, and a read that CheckAbort rejects
                                                        // ends the meter before the watch is started.
                                                        success = this.ReadRegister(
                                                            meterctl.Meter,
                                                            "TOF offset1",
                                                            Register.Genesisflow.ToFTempOffset1,
                                                            out var r1);
                                                        if (this.CheckAbort(success, meterctl))
                                                        {
                                                            return success;
                                                        }

                                                        if (r1 != null)
                                                        {
                                                            var pauschal = BitConverter.ToInt32(r1, 0);
                                                        }
                                                    }

                                                    if (pp.Setting.NumberOfPaths > 1)
                                                    {
                                                        success = this.ReadRegister(
                                                            meterctl.Meter,
                                                            "TOF offset2",
                                                            Register.Genesisflow.ToFTempOffset2,
                                                            out var r2);
                                                        if (this.CheckAbort(success, meterctl))
                                                        {
                                                            return success;
                                                        }

                                                        if (r2 != null)
                                                        {
                                                            var pauschal = BitConverter.ToInt32(r2, 0);
                                                        }
                                                    }

                                                    if (pp.Setting.NumberOfPaths > 2)
                                                    {
                                                        success = this.ReadRegister(
                                                            meterctl.Meter,
                                                            "TOF offset3",
                                                            Register.Genesisflow.ToFTempOffset3,
                                                            out var r3);

                                                        if (this.CheckAbort(success, meterctl))
                                                        {
                                                            return success;
                                                        }

                                                        if (r3 != null)
                                                        {
                                                            var pauschal = BitConverter.ToInt32(r3, 0);
                                                        }
                                                    }

                                                    // Limits are set before StartTempWatch, so the watch
                                                    // begins with this step's lower, upper and deviation
                                                    // limits.
                                                    meterctl.SetWatcher(
                                                        (decimal)pp.Setting.LowerTempLimit,
                                                        (decimal)pp.Setting.UpperTempLimit,
                                                        (decimal)pp.Setting.TempDeviationLimit);

                                                    // Eval TemperaturData
                                                    meterctl.StartTempWatch(
                                                        MeterStateControl.TempMode.Hand);

                                                    return true;
                                                }

                                                // Reached only when no records arrived during the
                                                // one-second wait.
                                                pp.DebugMessage(
                                                    "Temperature check failed - No Records",
                                                    meterctl.Meter.Slot,
                                                    "APP",
                                                    meterctl.Meter.PcbId);
                                                return false; // No records
                                            }));
                            }

                            // The sub-tasks stay cold until here; all are started together and
                            // then polled every 5 ms until each has finished, by result or by
                            // exception.
                            putTempSubTasks.ForEach(t => t.Start());
                            while (!putTempSubTasks.All(t => t.IsCompleted))
                            {
                                Thread.Sleep(5);
                            }

                            // A sub-task that returned false or threw fails its meter; the outer
                            // task returns true.
                            for (var i = 0; i < putTempSubTasks.Count; i++)
                            {
                                // IsFaulted is tested first so that Result, which would throw on a
                                // faulted task, is read only on tasks that completed.
                                if (putTempSubTasks[i].IsFaulted || !putTempSubTasks[i].Result)
                                    this.CheckAbort(false, MetersToProcess[i]);
                            }
                            return true;
                        },
                    CancellationToken.None)); // NG

            // return task list and  Task.ContinueWith & Task action
            return taskList;
        }
        #endregion
    }
}
