/*
 * Decodes uuencoded text line by line. Read pulls lines until the queue holds enough bytes or the
 * data has ended, DecodeLine appends each line's bytes to the shared queue, and Read then drains
 * the queue into the caller's buffer. Once finished is set, no more lines are read, but bytes
 * already queued are still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Reads the bytes that the uuencoded lines of the inner stream stand for. A "begin" line is
    /// skipped; an "end" line or a line of length zero ends the data.
    /// </summary>
    public sealed class UUDecodeStream : Stream
    {
        private readonly StreamReader source;
        private readonly Queue<byte> decoded = new Queue<byte>();
        private bool finished;

        public UUDecodeStream(Stream source)
        {
            // Latin-1 turns each byte into one char of the same value, and the arithmetic in
            // Sixbit relies on that.
            this.source = new StreamReader(source, Encoding.Latin1);
        }

        /// <summary>
        /// Gives (c - 32) mod 64, or 0 past the line's end; for example, '!' gives 1 and '`' gives
        /// 0.
        /// </summary>
        private static int Sixbit(string line, int i) => i < line.Length ? (line[i] - ' ') & 0x3F : 0;

        private void DecodeLine(string line)
        {
            int count = Sixbit(line, 0);
            if (count == 0)
            {
                finished = true;
                return;
            }
            // Each four characters hold 24 bits, handed out high byte first, and count cuts off
            // the last group; a count of 4 keeps 3 bytes from the first group and 1 from the
            // second.
            for (int i = 1; count > 0; i += 4)
            {
                int group = Sixbit(line, i) << 18 | Sixbit(line, i + 1) << 12 | Sixbit(line, i + 2) << 6 | Sixbit(line, i + 3);
                for (int shift = 16; shift >= 0 && count > 0; shift -= 8, count--)
                    decoded.Enqueue((byte)(group >> shift));
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (decoded.Count < count && !finished)
            {
                string line = source.ReadLine();
                if (line == null || line.Trim() == "end")
                    finished = true;
                else if (!line.StartsWith("begin ") && line.Trim().Length > 0)
                    DecodeLine(line);
            }
            // A return of 0 while count is above zero means the data has ended.
            int n = 0;
            while (n < count && decoded.Count > 0)
                buffer[offset + n++] = decoded.Dequeue();
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) source.Dispose();
            base.Dispose(disposing);
        }
    }
}
