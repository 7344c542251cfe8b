using System;

namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationErrorEventArgs : FlashOperationEventArgs
    {
        public FlashOperationErrorEventArgs(FlashOperationState state, Exception exception)
            : base(state)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
