/*
 * Reads a device's identity from a port in two steps, version then IMEI, and returns Device.Empty
 * as soon as either step fails. Both steps take their token from one TimeCancellation. It is built
 * from the caller's timeout, or 5000 ms when that is not positive, together with the caller's
 * token. The port's DeviceType chooses the commands: TSM ports use the Tsm variants, and all
 * others the generic ones.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal sealed class DeviceInfoOperation : Operation<Device>
    {
        /// <summary>
        /// Created on first access to Default and then reused. The private constructor leaves
        /// Default as the only way to get an instance.
        /// </summary>
        private static DeviceInfoOperation _default;

        private DeviceInfoOperation()
        { }

        public static DeviceInfoOperation Default => _default ?? (_default = new DeviceInfoOperation());

        public override async Task<Device> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            // Example: a timeout of -1 or 0 becomes 5000, while a timeout of 800 stays 800.
            using (var cancellation = TimeCancellation.FromMilliseconds(timeout > 0 ? timeout : 5000, cancellationToken))
            {
                var (versionSuccess, deviceType, version) = await DetectVersion(port, cancellation).ConfigureAwait(false);
                if (!versionSuccess)
                    return Device.Empty;

                var (imeiSuccess, imei) = await DetectImei(port, cancellation).ConfigureAwait(false);
                if (!imeiSuccess)
                    return Device.Empty;

                // Uses the device type reported by version detection, not handler.DeviceType,
                // which only chose the commands.
                return Device.Create(deviceType, imei, version);
            }
        }

        private static Task<(bool, string)> DetectImei(IPort handler, TimeCancellation cancellation)
        {
            if (handler.DeviceType == DeviceType.TSM)
                return TryGetTsmImeiCommand.TryGetImei(handler, cancellation.Token);
            else
                return TryGetImeiCommand.TryGetImei(handler, cancellation.Token);
        }

        private static Task<(bool success, DeviceType, string version)> DetectVersion(IPort handler, TimeCancellation cancellation)
        {
            if (handler.DeviceType == DeviceType.TSM)
                return TryGetTsmVersionCommand.TryGetVersion(handler, cancellation.Token);
            else
                return TryGetVersionCommand.TryGetVersion(handler, cancellation.Token);
        }
    }
}
