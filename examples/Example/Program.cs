using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UI.Core.Communication.ConnectionManagers;
using UI.Core.Communication.DeviceExceptionalFeatures;

namespace Jalterex.Example
{
    /// <summary>Connects over Bluetooth, prints the device info, sets one parameter, stores it and reads it back.</summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exactly three arguments are needed, with a numeric parameter id; otherwise the exit
            // code is 2.
            if (args.Length != 3 || !int.TryParse(args[1], out var parameterId))
            {
                Console.Error.WriteLine("usage: Jalterex.Example <bluetooth address> <parameter id> <value>");
                return 2;
            }

            var address = args[0];
            // This one-minute limit is shared by every call of the run, not given to each call.
            var token = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;
            var manager = ConnectionManager.CreateBlueTooth();

            // Only a failed connect stops the run. Later failures are printed and the run goes on.
            var connected = await manager.Connect(address, token);
            if (connected.IsFailure)
            {
                Console.Error.WriteLine("Connect failed: " + connected.Error);
                return 1;
            }

            var info = await manager.GetDeviceInfo(token);
            Console.WriteLine(info.IsSuccess
                ? $"Device: {info.Value.DeviceName} ({info.Value.DeviceType}) IMEI {info.Value.Imei}, firmware {info.Value.FirmwareVersion}, protocol {info.Value.ProtocolVersion}"
                : "No device info: " + info.Error);

            var before = await manager.ReadConfiguration(token);
            Console.WriteLine(before.IsSuccess
                ? $"Read {before.Value.Count} parameters; {parameterId} = {Find(before.Value, parameterId)}"
                : "Read failed: " + before.Error);

            // The value goes to the device as the raw argument string, without conversion.
            var stored = await manager.StoreConfiguration(new Dictionary<int, object> { { parameterId, args[2] } }, new DeviceFeatures(), token);
            Console.WriteLine(stored.IsSuccess ? "Stored." : "Store failed: " + stored.Error);

            var after = await manager.ReadConfiguration(token);
            Console.WriteLine(after.IsSuccess
                ? $"Read back: {parameterId} = {Find(after.Value, parameterId)}"
                : "Read back failed: " + after.Error);

            await manager.Disconnect(address, token);
            // The exit code depends only on the store, so failed reads or missing device info
            // still give 0.
            return stored.IsSuccess ? 0 : 1;
        }

        private static object Find(IEnumerable<SerialPortWrapper.ResponseValue> values, int parameterId)
        {
            // Keys are compared after Convert.ToInt32, so keys held as other numeric types or
            // numeric strings also match. The result is null when no key matches.
            return values.FirstOrDefault(x => Convert.ToInt32(x.Key) == parameterId)?.Value;
        }
    }
}
