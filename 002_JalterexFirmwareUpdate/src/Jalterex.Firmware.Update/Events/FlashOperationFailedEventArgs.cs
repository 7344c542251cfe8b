/*
 * Notification argument for a failed flash step; it carries only the step itself.
 */
namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationFailedEventArgs : FlashOperationEventArgs
    {
        public FlashOperationFailedEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
