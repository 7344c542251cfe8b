namespace UI.Core.Helpers.Enums
{
    /// <summary>Groups of the extended status; the value is the group id that the device is asked for.</summary>
    public enum ExtendedStatusDataGroup : byte
    {
        Gsm = 1,
        Gnss = 2,
        Power = 3,
        Memory = 4,
        Bluetooth = 5
    }
}
