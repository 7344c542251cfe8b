namespace UI.Core.Communication.Commands.BluetoothControlCommands
{
    public enum BtScan
    {
        EnableDiscoverable = 0,
        StartScan = 1,
        StopScan = 2,
        GetScanState = 3
    }
}
