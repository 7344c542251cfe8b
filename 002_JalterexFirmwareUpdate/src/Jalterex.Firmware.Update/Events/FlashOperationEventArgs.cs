/*
 * Abstract base for every Notification argument; it fixes at construction the flash step the
 * notification concerns.
 */
using System;

namespace Jalterex.FirmwareUpdater.Events
{
    public abstract class FlashOperationEventArgs : EventArgs
    {
        protected FlashOperationEventArgs(FlashOperationState state)
        {
            State = state;
        }

        public FlashOperationState State { get; }
    }
}
