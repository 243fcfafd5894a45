/*
 * Enums for a measurement's progress, the outcome of a result calculation and which volume counter
 * a result uses. NotStarted through IsCompleted are the states that BaseMeasurement moves through.
 */
namespace Jaltelio.Common.Metrology.Measurements.Consts
{
    public enum MeasurementStates
    {
        NotStarted,
        IsWaitingForStartData,
        IsRunning,
        IsWaitingForIntermediateData,
        IsWaitingForEndData,
        IsCompleted
    }

    public enum MeasurementResultsStates {
        Okay,
        WrongChannel,
        ZeroDutTime,
        InvalidDutTime,
        InvalidOverFlowTime,
        ZeroRefTime,
        InvalidRefTime,
        ZeroDutVolume,
        ZeroRefVolume
    }
    
    public enum MeasurementDirection
    {
        TakeBoth,
        TakeOnlyForward,
        TakeOnlyBackward
    }
}
