// Stands in for DiscUtils.Vhd.DynamicStream (see DiskImageFile.cs), public with LayerExtents: the
// content of a dynamic or differencing VHD file, read only. A sector is the file's when its block
// is allocated and its bit in the block's sector bitmap is set; any other sector is the parent's
// (zeros without a parent).
using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils.Streams;

namespace DiscUtils.Vhd
{
    public sealed class DynamicStream : SparseStream
    {
        private const int SectorSize = 512;
        private const uint Unallocated = uint.MaxValue;

        private readonly Stream _file;
        private readonly long _length;
        private readonly int _blockSize;
        private readonly uint[] _blockAllocationTable;
        private readonly SparseStream _parent;
        private readonly Ownership _ownsParent;
        private readonly int _bitmapSize;
        private long _position;

        internal DynamicStream(Stream file, long length, int blockSize, uint[] blockAllocationTable, SparseStream parent, Ownership ownsParent)
        {
            _file = file;
            _length = length;
            _blockSize = blockSize;
            _blockAllocationTable = blockAllocationTable;
            _parent = parent;
            _ownsParent = ownsParent;
            _bitmapSize = ((blockSize / SectorSize / 8) + SectorSize - 1) / SectorSize * SectorSize;
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override long Length => _length;

        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override IEnumerable<StreamExtent> Extents => LayerExtents(0, _length);

        /// <summary>
        /// The runs of sectors in [start, start + count) this file holds itself, not its parent.
        /// </summary>
        public IEnumerable<StreamExtent> LayerExtents(long start, long count)
        {
            long end = Math.Min(start + count, _length);
            long runStart = -1;
            for (long sector = start / SectorSize; sector * SectorSize < end; sector++)
            {
                bool held = HoldsSector(sector);
                if (held && runStart < 0)
                {
                    runStart = sector * SectorSize;
                }
                else if (!held && runStart >= 0)
                {
                    yield return Clip(runStart, sector * SectorSize, start, end);
                    runStart = -1;
                }
            }

            if (runStart >= 0)
            {
                yield return Clip(runStart, end, start, end);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = (int)Math.Max(0, Math.Min(count, _length - _position));
            int done = 0;
            while (done < total)
            {
                long sector = _position / SectorSize;
                int inSector = (int)(_position % SectorSize);
                int chunk = Math.Min(total - done, SectorSize - inSector);
                if (HoldsSector(sector))
                {
                    long block = sector * SectorSize / _blockSize;
                    _file.Position = (long)_blockAllocationTable[block] * SectorSize + _bitmapSize + (_position - block * _blockSize);
                    ReadFully(_file, buffer, offset + done, chunk);
                }
                else if (_parent != null)
                {
                    _parent.Position = _position;
                    ReadFully(_parent, buffer, offset + done, chunk);
                }
                else
                {
                    Array.Clear(buffer, offset + done, chunk);
                }

                done += chunk;
                _position += chunk;
            }

            return total;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _position = offset + (origin == SeekOrigin.Current ? _position : origin == SeekOrigin.End ? _length : 0);
            return _position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsParent == Ownership.Dispose && _parent != null)
            {
                _parent.Dispose();
            }

            base.Dispose(disposing);
        }

        private bool HoldsSector(long sector)
        {
            long block = sector * SectorSize / _blockSize;
            uint blockSector = _blockAllocationTable[block];
            if (blockSector == Unallocated)
            {
                return false;
            }

            int inBlock = (int)(sector - block * _blockSize / SectorSize);
            var bitmapByte = new byte[1];
            _file.Position = (long)blockSector * SectorSize + inBlock / 8;
            ReadFully(_file, bitmapByte, 0, 1);
            return (bitmapByte[0] & (0x80 >> (inBlock % 8))) != 0;
        }

        private static StreamExtent Clip(long runStart, long runEnd, long start, long end)
        {
            long from = Math.Max(runStart, start);
            return new StreamExtent(from, Math.Min(runEnd, end) - from);
        }

        private static void ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = stream.Read(buffer, offset, count);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
                count -= read;
            }
        }
    }
}
