namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationCompletedEventArgs : FlashOperationEventArgs
    {
        public FlashOperationCompletedEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
