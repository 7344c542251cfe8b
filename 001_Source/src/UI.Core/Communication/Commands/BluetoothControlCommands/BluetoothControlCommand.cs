using System.Globalization;

namespace UI.Core.Communication.Commands.BluetoothControlCommands
{
    /// <summary>
    /// Controls the device's own Bluetooth: <c>cfg_btscan:n[,arg]\r</c>, <c>cfg_btctrl:n[,arg]\r</c>, <c>cfg_btpair:n[,arg]\r</c>
    /// (n the operation's number); answered by a <c>&lt;BT&gt;:</c> line (see <c>BluetoothControlResponse</c>).
    /// </summary>
    public sealed class BluetoothControlCommand : TextCommand
    {
        private BluetoothControlCommand(string name, int operation, string argument)
            : base(name, argument == null ? new[] { Number(operation) } : new[] { Number(operation), argument })
        {
        }

        public static BluetoothControlCommand Create(BtScan operation, string argument = null)
        {
            return new BluetoothControlCommand("cfg_btscan", (int)operation, argument);
        }

        public static BluetoothControlCommand Create(BtCtrl operation, string argument = null)
        {
            return new BluetoothControlCommand("cfg_btctrl", (int)operation, argument);
        }

        public static BluetoothControlCommand Create(BtPair operation, string argument = null)
        {
            return new BluetoothControlCommand("cfg_btpair", (int)operation, argument);
        }

        private static string Number(int operation)
        {
            return operation.ToString(CultureInfo.InvariantCulture);
        }
    }
}
