/*
 * Holds an upload announcement request together with the number of data packets that will follow
 * it and the payload bytes in each packet. It only stores the three values it is given.
 */
namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>An upload announcement and the packets that will follow it.</summary>
    public sealed class CommandParametersInfo
    {
        public CommandParametersInfo(FileManagement commandParameters, uint expectedDataPackets, ushort payloadChunkSize)
        {
            CommandParameters = commandParameters;
            ExpectedDataPackets = expectedDataPackets;
            PayloadChunkSize = payloadChunkSize;
        }

        public FileManagement CommandParameters { get; }

        public uint ExpectedDataPackets { get; }

        public ushort PayloadChunkSize { get; }
    }
}
