namespace SerialPortWrapper
{
    /// <summary>Big-endian conversions, the byte order of the device's frames.</summary>
    public static class EndianBitConverter
    {
        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            return (ushort)(value[startIndex] << 8 | value[startIndex + 1]);
        }

        public static long ToInt64(byte[] value, int startIndex)
        {
            long result = 0;
            for (var i = 0; i < 8; i++)
            {
                result = result << 8 | value[startIndex + i];
            }

            return result;
        }

        public static byte[] GetBytes(short value)
        {
            return GetBytes(value, 2);
        }

        public static byte[] GetBytes(ushort value)
        {
            return GetBytes(value, 2);
        }

        public static byte[] GetBytes(int value)
        {
            return GetBytes(value, 4);
        }

        private static byte[] GetBytes(long value, int size)
        {
            var bytes = new byte[size];
            for (var i = size - 1; i >= 0; i--, value >>= 8)
            {
                bytes[i] = (byte)value;
            }

            return bytes;
        }
    }

    /// <summary>CRC-16/ARC (polynomial 0xA001 reflected, initial value 0).</summary>
    public static class Crc16
    {
        public static ushort ComputeChecksum(byte[] bytes)
        {
            return ComputeChecksum(bytes, 0, bytes?.Length ?? 0);
        }

        public static ushort ComputeChecksum(byte[] bytes, int offset, int count)
        {
            ushort crc = 0;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
