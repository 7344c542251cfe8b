/*
 * Encodes typed parameter values into bytes once, when they are created, and later hands out those
 * bytes for FileManagementParameter to wrap. Create dispatches on the runtime type of the value.
 * Unsupported types throw NotSupportedException, and strings that are too long throw
 * ArgumentException.
 */
using System;
using System.Text;
using SerialPortWrapper;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>The value bytes of a file management parameter.</summary>
    public interface IFileManagementParameterValue
    {
        byte[] ToBytes();
    }

    /// <summary>
    /// A parameter value: a byte as itself, 16 and 32 bit unsigned integers big-endian, a string as its ASCII length (1 byte) and ASCII bytes.
    /// </summary>
    public sealed class FileManagementParameterValue<T> : IFileManagementParameterValue
    {
        private readonly byte[] _bytes;

        private FileManagementParameterValue(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static FileManagementParameterValue<T> Create(T value)
        {
            // Encoding happens here, so a bad value fails when Create is called rather than later,
            // when the request is serialized.
            return new FileManagementParameterValue<T>(Encode(value));
        }

        public byte[] ToBytes()
        {
            // Returns the stored array itself, so a caller that changes it also changes this
            // value.
            return _bytes;
        }

        /// <summary>
        /// Takes object so that the switch can match on the runtime type; T appears only in the
        /// error message. A null value matches no case and falls through to default.
        /// </summary>
        private static byte[] Encode(object value)
        {
            switch (value)
            {
                case byte byteValue:
                    return new[] { byteValue };
                case ushort ushortValue:
                    return EndianBitConverter.GetBytes(ushortValue);
                case uint uintValue:
                    // The cast keeps all 32 bits, so values above int.MaxValue turn negative but
                    // still encode to the same four bytes.
                    return EndianBitConverter.GetBytes((int)uintValue);
                case string stringValue:
                    byte[] text = Encoding.ASCII.GetBytes(stringValue);
                    // Limited to 254 bytes so that, with the inner length byte added, the value
                    // still fits the parameter's one-byte length. For example, a 254-character
                    // string gives 255 value bytes, while a 255-character string throws.
                    if (text.Length >= byte.MaxValue)
                    {
                        throw new ArgumentException($"String parameter is {text.Length} characters long, at most {byte.MaxValue - 1} fit", nameof(value));
                    }

                    var bytes = new byte[text.Length + 1];
                    bytes[0] = (byte)text.Length;
                    Buffer.BlockCopy(text, 0, bytes, 1, text.Length);
                    return bytes;
                default:
                    throw new NotSupportedException($"Parameter value of type {typeof(T).Name} is not supported");
            }
        }
    }
}
