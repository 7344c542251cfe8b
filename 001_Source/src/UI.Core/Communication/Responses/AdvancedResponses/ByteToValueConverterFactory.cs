using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UI.Core.Communication.Responses.AdvancedResponses
{
    /// <summary>
    /// Converters from the device's big-endian bytes to values, by the type byte of a typed value
    /// (1 byte, 2 sbyte, 3 short, 4 ushort, 5 int, 6 uint, 7 long, 8 ulong, 9 ASCII string, 10 bytes, 11 bool).
    /// A converter of size 0 takes values of variable size, whose length byte comes first.
    /// </summary>
    public sealed class ByteToValueConverterFactory
    {
        /// <summary>
        /// The type ids are the device's type bytes and must stay in step with it. Size 0 marks a
        /// variable-size value. Example: type 3 with FF FE is read as 65534 and cast to short -2.
        /// </summary>
        private readonly List<Converter> _converters = new List<Converter>
        {
            new Converter(1, typeof(byte), 1, b => b[0]),
            new Converter(2, typeof(sbyte), 1, b => (sbyte)b[0]),
            new Converter(3, typeof(short), 2, b => (short)BigEndian(b)),
            new Converter(4, typeof(ushort), 2, b => (ushort)BigEndian(b)),
            new Converter(5, typeof(int), 4, b => (int)BigEndian(b)),
            new Converter(6, typeof(uint), 4, b => (uint)BigEndian(b)),
            new Converter(7, typeof(long), 8, b => (long)BigEndian(b)),
            new Converter(8, typeof(ulong), 8, b => BigEndian(b)),
            new Converter(9, typeof(string), 0, b => Encoding.ASCII.GetString(b)),
            new Converter(10, typeof(byte[]), 0, b => b.ToArray()),
            new Converter(11, typeof(bool), 1, b => b[0] != 0)
        };

        public static ByteToValueConverterFactory Default { get; } = new ByteToValueConverterFactory();

        public Converter Get<T>()
        {
            // First throws for a type that is not in the list, such as float.
            return _converters.First(x => x.Type == typeof(T));
        }

        public Converter Get(byte type)
        {
            // An unknown type byte gets a converter of size 0 with nothing to convert with, so a
            // caller can skip the value by its length byte, while Convert throws.
            return _converters.FirstOrDefault(x => x.TypeId == type) ?? new Converter(type, typeof(byte[]), 0, null);
        }

        /// <summary>
        /// Most significant byte first. Example: 01 00 gives 256. With more than 8 bytes, the
        /// leading ones are shifted out.
        /// </summary>
        private static ulong BigEndian(byte[] bytes)
        {
            ulong value = 0;
            foreach (byte b in bytes)
            {
                value = value << 8 | b;
            }

            return value;
        }

        public sealed class Converter
        {
            private readonly Func<byte[], object> _convert;

            internal Converter(byte typeId, Type type, int size, Func<byte[], object> convert)
            {
                TypeId = typeId;
                Type = type;
                Size = size;
                _convert = convert;
            }

            /// <summary>The type byte of the values it converts.</summary>
            public byte TypeId { get; }

            public Type Type { get; }

            /// <summary>Bytes of a value; 0 when a length byte comes first.</summary>
            public int Size { get; }

            /// <summary>
            /// False only for the placeholder that Get makes for an unknown type byte.
            /// </summary>
            public bool CanConvert => _convert != null;

            public object Convert(byte[] bytes)
            {
                if (!CanConvert)
                {
                    throw new NotSupportedException($"No converter for values of type {TypeId}");
                }

                return _convert(bytes);
            }
        }
    }
}
