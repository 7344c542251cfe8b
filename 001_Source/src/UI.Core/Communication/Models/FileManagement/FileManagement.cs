using System.Collections.Generic;
using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>
    /// A file management request: the command as parameter <see cref="FileManagementRequestParameter.Command"/>, then the parameters,
    /// each as id (2 bytes, big-endian), value length (1 byte) and value.
    /// </summary>
    public sealed class FileManagement
    {
        private readonly FileManagementCommand _command;
        private readonly FileManagementParameter[] _parameters;

        public FileManagement(FileManagementCommand command, FileManagementParameter[] parameters)
        {
            _command = command;
            _parameters = parameters;
        }

        /// <summary>
        /// The command parameter always comes first, then the parameters in array order. A null
        /// array throws when it is enumerated. Example: command 3 with no parameters gives id (2
        /// bytes), 1, 3.
        /// </summary>
        public byte[] ToBytes()
        {
            var bytes = new List<byte>();
            bytes.AddRange(new FileManagementParameter(FileManagementRequestParameter.Command, FileManagementParameterValue<byte>.Create((byte)_command)).ToBytes());
            foreach (var parameter in _parameters)
            {
                bytes.AddRange(parameter.ToBytes());
            }

            return bytes.ToArray();
        }
    }
}
