// Stands in for the Jalterex tracker (the device itself): `dotnet run --project stubs/Device -- <port> [tsm]`.
using System;
using System.Threading;

namespace DeviceStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: Jalterex.DeviceStub <port> [tsm]");
                return 2;
            }

            var state = args.Length > 1 && args[1].Equals("tsm", StringComparison.OrdinalIgnoreCase) ? DeviceState.TsmDevice() : DeviceState.Plain();
            var server = new DeviceServer(state);
            server.Start(port);
            Console.WriteLine($"Device {state.Type} {state.Version} IMEI {state.Imei} listening on 127.0.0.1:{server.Port}");

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();
            stopped.Wait();
            server.Stop();
            return 0;
        }
    }
}
