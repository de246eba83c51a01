using System.IO;

namespace Model
{
    /// <summary>
    /// A print job's data: kept in memory while small, moved to a temporary file once it grows large.
    /// </summary>
    public class HybridStream : Stream
    {
        private const long MemoryLimit = 16 * 1024 * 1024;
        private Stream _stream = new MemoryStream();

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _stream.Length;

        public override long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public override void Flush() => _stream.Flush();

        public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

        public override void SetLength(long value) => _stream.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_stream is MemoryStream && _stream.Position + count > MemoryLimit)
            {
                var file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                var position = _stream.Position;
                _stream.Position = 0;
                _stream.CopyTo(file);
                file.Position = position;
                _stream.Dispose();
                _stream = file;
            }
            _stream.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
