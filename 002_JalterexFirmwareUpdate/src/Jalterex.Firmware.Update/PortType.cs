/*
 * Kinds of port an IPort reports through Type; Unknown is zero, so it is the default.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum PortType
    {
        Unknown,
        COM,
        BlueTooth,
    }
}
