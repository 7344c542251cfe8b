using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater;
using Jalterex.Functional;
using log4net;

namespace SerialPortWrapper
{
    /// <summary>
    /// Frames commands and responses over a port of the firmware updater.
    /// An advanced frame is: 0x02, protocol id, request id, command/response id (2 bytes), payload length (2 bytes),
    /// payload, CRC-16 (2 bytes) of everything after 0x02; numbers are big-endian.
    /// </summary>
    public sealed class Link : ILink
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly byte[] LineEnd = { 0x0D };

        public const byte FrameStart = 0x02;
        public const int FrameHeaderSize = 7;

        private readonly PortType _portType;
        private readonly List<byte> _received = new List<byte>();
        private IPort _port;

        private Link(PortType portType, LinkType linkType)
        {
            _portType = portType;
            LinkType = linkType;
        }

        public static Link SerialPort() => new Link(PortType.COM, LinkType.SerialPort);

        public static Link BlueTooth() => new Link(PortType.BlueTooth, LinkType.Bluetooth);

        public LinkType LinkType { get; }

        public bool LinkCreated => _port != null;

        public async Task<Result> OpenAsync(string target, CancellationToken cancellationToken)
        {
            Close();
            IPort port;
            try
            {
                port = PortFactory.Default.Create(_portType, target);
            }
            catch (Exception ex)
            {
                return Result.Fail($"Unable to create port {target}: {ex.Message}", Log);
            }

            if (!await port.OpenAsync(-1, cancellationToken).ConfigureAwait(false))
            {
                port.Dispose();
                return Result.Fail($"Unable to open port {target}", Log);
            }

            _port = port;
            _received.Clear();
            return Result.Ok();
        }

        public void Close()
        {
            var port = Interlocked.Exchange(ref _port, null);
            if (port == null)
            {
                return;
            }

            port.CloseAsync(-1).GetAwaiter().GetResult();
            port.Dispose();
        }

        public async Task<Result> WriteAsync(ICommand command, CancellationToken cancellationToken = default(CancellationToken))
        {
            var port = _port;
            if (port == null)
            {
                return Result.Fail("Not connected", Log);
            }

            var bytes = command.ToBytes();
            return await port.WriteAsync(bytes, 0, bytes.Length, -1, cancellationToken).ConfigureAwait(false)
                ? Result.Ok()
                : Result.Fail($"Failed to write {command.GetType().Name}", Log);
        }

        public Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken)
        {
            return ReadAsync(cancellationToken, LineEnd);
        }

        public Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken, byte[] terminator)
        {
            return ReadUntilAsync(() => TakeUntil(terminator), cancellationToken);
        }

        public Task<Maybe<Response>> ReadAsync(byte protocolId, byte requestId, CancellationToken cancellationToken)
        {
            return ReadUntilAsync(() => TakeFrame(protocolId, requestId), cancellationToken);
        }

        private async Task<Maybe<Response>> ReadUntilAsync(Func<Response> take, CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            while (true)
            {
                var response = take();
                if (response != null)
                {
                    return response;
                }

                var port = _port;
                if (port == null || cancellationToken.IsCancellationRequested)
                {
                    return Maybe<Response>.None;
                }

                var count = await port.ReadAsync(buffer, 0, buffer.Length, -1, cancellationToken).ConfigureAwait(false);
                if (count <= 0)
                {
                    return Maybe<Response>.None;
                }

                _received.AddRange(new ArraySegment<byte>(buffer, 0, count));
            }
        }

        private Response TakeUntil(byte[] terminator)
        {
            for (var i = 0; i + terminator.Length <= _received.Count; i++)
            {
                var j = 0;
                while (j < terminator.Length && _received[i + j] == terminator[j])
                {
                    j++;
                }

                if (j == terminator.Length)
                {
                    return Take(0, i + terminator.Length);
                }
            }

            return null;
        }

        private Response TakeFrame(byte protocolId, byte requestId)
        {
            for (var i = 0; i + FrameHeaderSize <= _received.Count; i++)
            {
                if (_received[i] != FrameStart || _received[i + 1] != protocolId || _received[i + 2] != requestId)
                {
                    continue;
                }

                var length = FrameHeaderSize + (_received[i + 5] << 8 | _received[i + 6]) + 2;
                return _received.Count - i < length ? null : Take(i, length);
            }

            return null;
        }

        private Response Take(int start, int count)
        {
            var bytes = _received.GetRange(start, count).ToArray();
            _received.RemoveRange(0, start + count);
            return new Response(bytes);
        }
    }
}
