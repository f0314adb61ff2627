using System;
using System.IO;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Reads the bytes that the uuencoded text of the inner stream stands for.
    /// </summary>
    public sealed class UUDecodeStream : Stream
    {
        public UUDecodeStream(Stream source) => throw new NotImplementedException("issue 3");

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue 3");
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
