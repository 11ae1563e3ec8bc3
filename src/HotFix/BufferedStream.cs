/*
 * Wraps a stream so that small reads are served from one in-memory block, keeping its own logical
 * position, which Seek moves without touching the inner stream. Read refills the block at the
 * current position only when that position falls outside it, first moving the inner stream there
 * when it can seek. Write and SetLength empty the block so that stale bytes are never read
 * afterwards.
 */
using System;
using System.IO;

namespace Replay.Common.Implementation.HotFix
{
    /// <summary>
    /// Read buffer over a seekable stream: reads are served from one buffer that is filled by
    /// reads of the buffer's size, a seek inside the buffer keeps it, and the position is always
    /// the caller's, never the inner stream's read-ahead. Writes go straight through. Disposing
    /// disposes the inner stream.
    /// </summary>
    public class BufferedStream : Stream
    {
        private readonly Stream _stream;
        private readonly byte[] _buffer;
        private long _bufferStart;
        private int _bufferLength;
        private long _position;

        public BufferedStream(Stream stream, int bufferSize)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            _stream = stream;
            _buffer = new byte[bufferSize];
            // A non-seekable stream has no readable position, so counting starts at zero.
            _position = stream.CanSeek ? stream.Position : 0;
        }

        public override bool CanRead => _stream.CanRead;

        public override bool CanSeek => _stream.CanSeek;

        public override bool CanWrite => _stream.CanWrite;

        public override long Length => _stream.Length;

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            // This is also true on the first read, when the block is empty, and after Write or
            // SetLength set its length to zero.
            if (_position < _bufferStart || _position >= _bufferStart + _bufferLength)
            {
                if (_stream.CanSeek && _stream.Position != _position)
                {
                    _stream.Position = _position;
                }

                _bufferStart = _position;
                _bufferLength = 0;
                int read;
                // The inner stream may return fewer bytes than asked, so reads repeat until the
                // block is full or the stream reports its end.
                while (_bufferLength < _buffer.Length && (read = _stream.Read(_buffer, _bufferLength, _buffer.Length - _bufferLength)) > 0)
                {
                    _bufferLength += read;
                }

                if (_bufferLength == 0)
                {
                    return 0;
                }
            }

            // Only the part left in the block is copied, so a read can return fewer bytes than
            // requested; e.g. with a 4096-byte block starting at 4096 and position 7000, index is
            // 2904 and at most 1192 bytes come back.
            int index = (int)(_position - _bufferStart);
            int toCopy = Math.Min(count, _bufferLength - index);
            Buffer.BlockCopy(_buffer, index, buffer, offset, toCopy);
            _position += toCopy;
            return toCopy;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    _position = offset;
                    break;
                case SeekOrigin.Current:
                    _position += offset;
                    break;
                case SeekOrigin.End:
                    _position = Length + offset;
                    break;
            }

            return _position;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Dropping the block keeps later reads from returning bytes that this write may have
            // replaced.
            _bufferLength = 0;
            if (_stream.CanSeek && _stream.Position != _position)
            {
                _stream.Position = _position;
            }

            _stream.Write(buffer, offset, count);
            _position += count;
        }

        public override void SetLength(long value)
        {
            _bufferLength = 0;
            _stream.SetLength(value);
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
