using System;
using System.Threading;
using SerialPortWrapper;

namespace UI.Core.Helpers
{
    /// <summary>Holds the connection manager's lock until disposed, giving its holder the link alone.</summary>
    public sealed class LinkGuard : IDisposable
    {
        private AsyncSemaphore _semaphore;

        public LinkGuard(AsyncSemaphore semaphore, ILink link)
        {
            _semaphore = semaphore;
            Link = link;
        }

        public ILink Link { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
