using System;

namespace UI.Core.Communication.Events.CertificateUpload
{
    /// <summary>Sent through the messenger before each file data packet of an upload goes out.</summary>
    public sealed class CertificateUploadingChunkEventArgs : EventArgs
    {
        /// <summary>
        /// Only carries the two numbers as given; nothing checks that current is within total.
        /// </summary>
        public CertificateUploadingChunkEventArgs(int current, int total)
        {
            Current = current;
            Total = total;
        }

        public int Current { get; }

        public int Total { get; }
    }
}
