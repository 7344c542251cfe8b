using System;
using System.Threading;
using DeviceStub;

namespace Jalterex.Tests
{
    /// <summary>A device stand-in served in-process on a free loopback port, mapped to its own Bluetooth address.</summary>
    internal sealed class StubDevice : IDisposable
    {
        /// <summary>
        /// Shared by all tests, which may run in parallel, hence Interlocked. Each device gets a
        /// distinct address and environment variable.
        /// </summary>
        private static int _next;

        public StubDevice(DeviceState state = null)
        {
            Server = new DeviceServer(state);
            Server.Start(0);
            var n = Interlocked.Increment(ref _next);
            // n fills the last two bytes, e.g. n = 300 gives "…:01:2C".
            Address = $"00:12:A1:B2:{n / 256:X2}:{n % 256:X2}";
            // The variable is process-wide and its name is derived from Address, so Address must
            // be set first.
            Environment.SetEnvironmentVariable(Variable, $"127.0.0.1:{Server.Port}");
        }

        public DeviceServer Server { get; }

        /// <summary>The Bluetooth address, "XX:XX:XX:XX:XX:XX".</summary>
        public string Address { get; }

        private string Variable => "JALTEREX_BT_" + Address.Replace(":", string.Empty);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, null);
            Server.Stop();
        }
    }
}
