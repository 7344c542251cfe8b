using System.Threading;
using System.Threading.Tasks;
using Jalterex.Functional;

namespace SerialPortWrapper
{
    public interface ICommand
    {
        byte[] ToBytes();
    }

    public enum LinkType
    {
        SerialPort,
        Bluetooth
    }

    public interface ILink
    {
        LinkType LinkType { get; }

        bool LinkCreated { get; }

        Task<Result> OpenAsync(string target, CancellationToken cancellationToken);

        void Close();

        Task<Result> WriteAsync(ICommand command, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>Reads one line, up to and including '\r'.</summary>
        Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken);

        Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken, byte[] terminator);

        /// <summary>Reads one advanced frame of the given protocol and request.</summary>
        Task<Maybe<Response>> ReadAsync(byte protocolId, byte requestId, CancellationToken cancellationToken);
    }
}
