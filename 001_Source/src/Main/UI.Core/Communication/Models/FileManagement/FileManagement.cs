using System.Collections.Generic;
using System.Linq;
using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>
    /// A file management request: the command as parameter <see cref="FileManagementRequestParameter.Command"/>, then the parameters,
    /// each as id (2 bytes, big-endian), value length (1 byte) and value.
    /// </summary>
    public sealed class FileManagement
    {
        public FileManagement(FileManagementCommand command, FileManagementParameter[] parameters)
        {
            Command = command;
            Parameters = parameters ?? new FileManagementParameter[0];
        }

        public FileManagementCommand Command { get; }

        public FileManagementParameter[] Parameters { get; }

        public byte[] ToBytes()
        {
            var bytes = new List<byte>();
            bytes.AddRange(new FileManagementParameter(FileManagementRequestParameter.Command, FileManagementParameterValue<byte>.Create((byte)Command)).ToBytes());
            foreach (var parameter in Parameters)
            {
                bytes.AddRange(parameter.ToBytes());
            }

            return bytes.ToArray();
        }

        public override string ToString()
        {
            return $"{Command}: {string.Join(", ", Parameters.Select(x => x.ToString()))}";
        }
    }
}
