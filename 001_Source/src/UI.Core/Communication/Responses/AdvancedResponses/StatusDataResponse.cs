using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses.AdvancedResponses
{
    /// <summary>
    /// A status packet: typed values, each id (2 bytes), type (1 byte, see <see cref="ByteToValueConverterFactory"/>),
    /// length (1 byte, only for variable-size types) and value. An extended status packet starts with its group byte.
    /// </summary>
    public static class StatusDataResponse
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static List<ResponseValue> GetValues(AdvancedResponse response, bool extended)
        {
            var values = new List<ResponseValue>();
            if (response == null || !response.IsValid)
            {
                return values;
            }

            byte[] bytes = response.Payload;
            int j = extended ? 1 : 0;
            while (j + 3 <= bytes.Length)
            {
                ushort id = EndianBitConverter.ToUInt16(bytes, j);
                var converter = ByteToValueConverterFactory.Default.Get(bytes[j + 2]);
                j += 3;
                if (!converter.CanConvert)
                {
                    Log.WarnFormat("Value {0} has an unknown type, the rest of the packet is skipped", id);
                    break;
                }

                int size = converter.Size;
                if (size == 0)
                {
                    size = j < bytes.Length ? bytes[j] : 0;
                    j++;
                }

                if (j + size > bytes.Length)
                {
                    Log.WarnFormat("Value {0} is cut short", id);
                    break;
                }

                var valueBytes = new byte[size];
                Buffer.BlockCopy(bytes, j, valueBytes, 0, size);
                j += size;
                values.Add(new ResponseValue(id, converter.Convert(valueBytes)));
            }

            return values;
        }
    }

    /// <summary>One discovered BLE device as typed values: 1 its address (6 bytes), 2 its name, 3 its RSSI.</summary>
    public static class BleDiscoverResponse
    {
        public static List<ResponseValue> GetValues(AdvancedResponse response)
        {
            return StatusDataResponse.GetValues(response, false);
        }
    }
}
