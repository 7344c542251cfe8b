using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public interface IOperation<TResult> : IOperation
    {
        Task<TResult> TryExecute(IPort port, int timeout, CancellationToken cancellationToken);
    }
}
