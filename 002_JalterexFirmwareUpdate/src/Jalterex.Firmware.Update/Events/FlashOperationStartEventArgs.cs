/*
 * Notification argument for the start of a flash step, carrying only that step.
 */
namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationStartEventArgs : FlashOperationEventArgs
    {
        public FlashOperationStartEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
