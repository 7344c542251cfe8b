using System.Text;

namespace SerialPortWrapper
{
    public sealed class Response
    {
        public Response(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public string Text => Encoding.ASCII.GetString(Bytes);
    }

    public sealed class ResponseValue
    {
        public ResponseValue(object key, object value)
        {
            Key = key;
            Value = value;
        }

        public object Key { get; }

        public object Value { get; }
    }
}
