/*
 * Names the steps of a flash operation; each notification argument is tagged with one of them.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum FlashOperationState
    {
        OpenPort,
        CreatePackets,
        EnterBootMode,
        Header,
        Transmit,
        EndOfTransmission,
        LastPacket,
        ClosePort,
        WaitForRestart,
    }
}
