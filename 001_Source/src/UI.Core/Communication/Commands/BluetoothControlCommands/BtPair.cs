namespace UI.Core.Communication.Commands.BluetoothControlCommands
{
    public enum BtPair
    {
        StartPairingByAddress = 0,
        GetPairingStatus = 1,
        EnterPin = 2
    }
}
