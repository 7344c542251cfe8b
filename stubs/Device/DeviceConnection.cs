// Stands in for the Jalterex tracker (the device itself): one link to it.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeviceStub
{
    /// <summary>
    /// One connection to the device. Bytes read are kept in a buffer and handed to the handlers in order:
    /// the first that consumes bytes (n &gt; 0) takes them and the handlers are asked again from the start;
    /// if some handler needs more bytes, reading goes on; if every handler says NotMine, the bytes up to and
    /// including the next '\r' or '\n' (all of them when there is none) are dropped: an unknown command goes
    /// unanswered.
    /// </summary>
    public sealed class DeviceConnection
    {
        public const int NeedMore = 0;
        public const int NotMine = -1;

        private readonly Socket _socket;
        private readonly IList<DeviceHandler> _handlers;
        private readonly object _sendLock = new object();
        private byte[] _buffer = new byte[4096];
        private int _count;

        public DeviceConnection(Socket socket, IList<DeviceHandler> handlers)
        {
            _socket = socket;
            _handlers = handlers;
        }

        /// <summary>Writes bytes to the other end now (a reply, or unsolicited bytes such as log lines).</summary>
        public void Send(byte[] bytes)
        {
            lock (_sendLock)
            {
                try
                {
                    _socket.Send(bytes);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>Drops the link (as a reboot or a lost radio link does).</summary>
        public void Close()
        {
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            _socket.Dispose();
        }

        /// <summary>Reads and dispatches until the other end or <see cref="Close"/> ends the link.</summary>
        public async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    if (_count == _buffer.Length)
                        Array.Resize(ref _buffer, _buffer.Length * 2);
                    var read = await _socket.ReceiveAsync(new ArraySegment<byte>(_buffer, _count, _buffer.Length - _count), SocketFlags.None).ConfigureAwait(false);
                    if (read <= 0)
                        break;
                    _count += read;
                    Dispatch();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                Close();
            }
        }

        private int UnknownLength()
        {
            for (var i = 0; i < _count; ++i)
                if (_buffer[i] == '\r' || _buffer[i] == '\n')
                    return i + 1;
            return _count;
        }

        private void Dispatch()
        {
            while (_count > 0)
            {
                var consumed = NotMine;
                foreach (var handler in _handlers)
                {
                    var result = handler(this, _buffer, _count);
                    if (result > 0 || result == NeedMore)
                    {
                        consumed = result;
                        if (result > 0)
                            break;
                    }
                }

                if (consumed == NeedMore)
                    return;
                var drop = consumed > 0 ? Math.Min(consumed, _count) : UnknownLength();
                Buffer.BlockCopy(_buffer, drop, _buffer, 0, _count - drop);
                _count -= drop;
            }
        }
    }
}
