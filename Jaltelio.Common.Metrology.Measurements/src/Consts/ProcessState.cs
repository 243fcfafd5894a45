/*
 * Names the steps of an initialization, measurement and calibration process as one flat list of
 * states.
 */
namespace Jaltelio.Common.Metrology.Measurements.Consts
{
    public enum ProcessState
    {
        IsNotInit,
        InitIsActive,

        WaitForMeasurement,
        MeasurementIsActive,
        MeasurementIsDone,

        WaitForCalibration,
        CalibrationIsActive,
        WaitForQRef,
        QRefDone,
        CalibrationIsDone
    }
}
