using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>Marker of every operation run on a port (<see cref="IOperation{TResult}"/>).</summary>
    public interface IOperation
    {
    }

    /// <summary>
    /// The non-generic IOperation base lets operations with different result types be handled as
    /// one kind.
    /// </summary>
    public interface IOperation<TResult> : IOperation
    {
        Task<TResult> TryExecute(IPort port, int timeout, CancellationToken cancellationToken);
    }
}
