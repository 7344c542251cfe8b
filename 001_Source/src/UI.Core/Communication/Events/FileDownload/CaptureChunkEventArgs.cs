using System;

namespace UI.Core.Communication.Events.FileDownload
{
    /// <summary>Sent through the messenger before each chunk of a download is read.</summary>
    public sealed class CaptureChunkEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored as given; nothing checks that current is within total.
        /// </summary>
        public CaptureChunkEventArgs(int current, int total)
        {
            Current = current;
            Total = total;
        }

        public int Current { get; }

        public int Total { get; }
    }
}
