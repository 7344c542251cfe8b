/*
 * Carries a transmission state and an integer progress value to event handlers; progress defaults
 * to 0 when the caller passes only a state.
 */
using System;

namespace Jalterex.Firmware
{
    public sealed class TransmissionEventArgs : EventArgs
    {
        public TransmissionEventArgs(TransmissionState state, int progress = 0)
        {
            State = state;
            Progress = progress;
        }

        public TransmissionState State { get; }

        public int Progress { get; }
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order.
    /// </summary>
    public enum TransmissionState
    {
        Initializing,
        TransmissionTotalDataCount,
        TransmissionCorruptedDataCount,
        TransmissionValidDataCount,
        TransmissionEnded,
        Initted,
        Started,
        Working,
        ChunkWritten,
        Finished
    }
}
