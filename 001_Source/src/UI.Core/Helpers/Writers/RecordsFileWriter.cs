using System.IO;
using System.Reflection;
using log4net;

namespace UI.Core.Helpers.Writers
{
    /// <summary>Writes the bytes of records read from a device to a file; <see cref="Save"/> flushes and closes it.</summary>
    public sealed class RecordsFileWriter
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly FileInfo _fileInfo;
        private FileStream _stream;

        public RecordsFileWriter(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
        }

        public int Write(byte[] bytes)
        {
            if (_stream == null)
            {
                _fileInfo.Directory?.Create();
                _stream = new FileStream(_fileInfo.FullName, FileMode.Create, FileAccess.Write, FileShare.Read);
            }

            _stream.Write(bytes, 0, bytes.Length);
            return bytes.Length;
        }

        public void Save()
        {
            if (_stream == null)
            {
                return;
            }

            _stream.Flush();
            _stream.Dispose();
            _stream = null;
            Log.InfoFormat("Records saved to {0}", _fileInfo.FullName);
        }
    }
}
