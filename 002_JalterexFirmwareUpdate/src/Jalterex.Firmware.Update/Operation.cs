using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public abstract class Operation<TResult> : IOperation<TResult>
    {
        public abstract Task<TResult> TryExecute(IPort port, int timeout, CancellationToken cancellationToken);
    }
}
