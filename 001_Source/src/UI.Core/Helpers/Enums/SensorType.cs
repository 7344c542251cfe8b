namespace UI.Core.Helpers.Enums
{
    public enum SensorType
    {
        LLS,
        Dallas
    }
}
