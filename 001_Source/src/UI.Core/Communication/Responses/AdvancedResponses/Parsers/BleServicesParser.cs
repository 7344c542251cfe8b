/*
 * Walks an advanced response payload as a run of id, type and value entries, decoding each value
 * with a converter chosen by its type byte. The decoded id and value pairs are returned in payload
 * order.
 */
using System.Collections.Generic;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
	internal sealed class BleServicesParser
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private readonly AdvancedResponse _response;

		public BleServicesParser(AdvancedResponse response)
		{
			_response = response;
		}

		public List<ResponseValue> GetValue()
		{
			List<ResponseValue> result = new List<ResponseValue>();

			// Reading starts at offset 2, so the first two payload bytes are never decoded as an
			// entry.
			int j = 2;
			var bytes = _response.Payload;
			ushort payloadLength = _response.PayloadLength;
			
			while (j < payloadLength)
			{
				ushort id = EndianBitConverter.ToUInt16(bytes, j);
				j += 2;
				byte type = bytes[j++];
				var converter = ByteToValueConverterFactory.Default.Get(type);

				// An unknown type ends the walk and returns only the entries decoded so far,
				// because the length of that entry's value cannot be known.
				if (!converter.CanConvert) return result;

				int size = converter.Size;
				// A converter size of zero marks a variable-length type whose length is the next
				// payload byte; for example, a type byte, then 0x05, then five value bytes.
				if (size == 0)
				{
					size = bytes[j++];
				}

				var valueBytes = new byte[size];
				System.Buffer.BlockCopy(bytes, j, valueBytes, 0, size);
				j += size;
				object value = converter.Convert(valueBytes);
				Log.DebugFormat("id: {0}, type: {1}, bytes: {2}, value: {3}", id, converter.Type.Name, System.BitConverter.ToString(valueBytes), value);
				result.Add(new ResponseValue(id, value));
			}

			return result;
		}
	}
}
