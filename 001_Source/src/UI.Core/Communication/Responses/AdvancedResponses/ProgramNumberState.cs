namespace UI.Core.Communication.Responses.AdvancedResponses
{
    /// <summary>Where the device's LV-CAN program number auto-scan is.</summary>
    public enum ProgramNumberState
    {
        InvalidResponse,
        CanBusNotConnected,
        AutoScanStarted,
        AutoScanInProgress,
        Timeout,
        Complete
    }
}
