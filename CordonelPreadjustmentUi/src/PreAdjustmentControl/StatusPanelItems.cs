namespace PreAdjustmentControl
{
    /// <summary>
    /// The step a process stands for on the status panel.
    /// </summary>
    public enum StatusPanelItems
    {
        PrepareTest,
        Login,
        Preparation,
        Flush,
        AmplitudeTest,
        ZeroFlowOffset,
        TemperatureCalibration,
        PressureTest,
        Completion
    }
}
