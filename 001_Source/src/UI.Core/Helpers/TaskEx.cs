using System.Threading;
using System.Threading.Tasks;

namespace UI.Core.Helpers
{
    public static class TaskEx
    {
        public static Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            return Task.Delay(milliseconds, cancellationToken);
        }
    }
}
