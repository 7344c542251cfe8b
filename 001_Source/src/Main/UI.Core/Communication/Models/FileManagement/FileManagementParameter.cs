using System;
using SerialPortWrapper;
using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>One parameter of a file management request: id (2 bytes, big-endian), value length (1 byte), value.</summary>
    public sealed class FileManagementParameter
    {
        public FileManagementParameter(FileManagementRequestParameter parameter, IFileManagementParameterValue value)
        {
            Parameter = parameter;
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public FileManagementRequestParameter Parameter { get; }

        public IFileManagementParameterValue Value { get; }

        public byte[] ToBytes()
        {
            byte[] value = Value.ToBytes();
            if (value.Length > byte.MaxValue)
            {
                throw new InvalidOperationException($"Value of parameter {Parameter} is {value.Length} bytes long, at most {byte.MaxValue} fit");
            }

            var bytes = new byte[3 + value.Length];
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)Parameter), 0, bytes, 0, 2);
            bytes[2] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, bytes, 3, value.Length);
            return bytes;
        }

        public override string ToString()
        {
            return $"{Parameter}={Value}";
        }
    }
}
