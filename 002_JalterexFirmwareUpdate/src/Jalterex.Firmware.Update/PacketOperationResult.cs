/*
 * Two outcomes a packet operation can report; Ack is zero, so it is the default.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum PacketOperationResult
    {
        Ack,
        AckWithC,
    }
}
