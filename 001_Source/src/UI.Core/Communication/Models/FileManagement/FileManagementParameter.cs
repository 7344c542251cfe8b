/*
 * Serializes one file management parameter into its wire form: the parameter id as two bytes from
 * EndianBitConverter, one length byte, then the bytes of the value.
 */
using System;
using SerialPortWrapper;
using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>One parameter of a file management request: id (2 bytes, big-endian), value length (1 byte), value.</summary>
    public sealed class FileManagementParameter
    {
        private readonly FileManagementRequestParameter _parameter;
        private readonly IFileManagementParameterValue _value;

        public FileManagementParameter(FileManagementRequestParameter parameter, IFileManagementParameterValue value)
        {
            _parameter = parameter;
            _value = value;
        }

        public byte[] ToBytes()
        {
            byte[] value = _value.ToBytes();
            var bytes = new byte[3 + value.Length];
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)_parameter), 0, bytes, 0, 2);
            // The value's length is cast to byte, so a value longer than 255 bytes would wrap.
            // FileManagementParameterValue keeps its strings at most 255 bytes long, and that
            // count includes their own inner length byte.
            bytes[2] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, bytes, 3, value.Length);
            return bytes;
        }
    }
}
