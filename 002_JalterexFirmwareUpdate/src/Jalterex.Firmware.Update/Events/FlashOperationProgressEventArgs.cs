/*
 * Notification argument for progress within a flash step, holding an index and a count stored
 * exactly as passed, without range checks.
 */
namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationProgressEventArgs : FlashOperationEventArgs
    {
        public FlashOperationProgressEventArgs(FlashOperationState state, int index, int count)
            : base(state)
        {
            Index = index;
            Count = count;
        }

        public int Index { get; }
        public int Count { get; }
    }
}
