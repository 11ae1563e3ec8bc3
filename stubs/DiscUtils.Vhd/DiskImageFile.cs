// Stands in for DiscUtils.Vhd.DiskImageFile of DiscUtils' VHD support, which no registry serves
// beside DiscUtils.Core 0.16.13: a VHD file's footer and, for a dynamic or differencing file, its
// dynamic header and block allocation table, as the VHD specification lays them out.
using System;
using System.IO;
using System.Text;
using DiscUtils.Streams;

namespace DiscUtils.Vhd
{
    public sealed class DiskImageFile
    {
        private const int FixedType = 2;

        private readonly Stream _stream;
        private readonly int _type;
        private readonly uint[] _blockAllocationTable;
        private readonly int _blockSize;

        /// <summary>
        /// Reads the footer at the end of the stream (cookie "conectix"), and the dynamic header
        /// ("cxsparse") its data offset names.
        /// </summary>
        public DiskImageFile(Stream stream)
        {
            _stream = stream;
            byte[] footer = ReadAt(stream.Length - 512, 512);
            if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix")
            {
                throw new IOException("Not a VHD file: no footer");
            }

            Information = new DiskImageFileInfo((long)BigEndian64(footer, 48));
            _type = (int)BigEndian32(footer, 60);
            if (_type == FixedType)
            {
                return;
            }

            byte[] header = ReadAt((long)BigEndian64(footer, 16), 1024);
            if (Encoding.ASCII.GetString(header, 0, 8) != "cxsparse")
            {
                throw new IOException("Not a VHD file: no dynamic header");
            }

            long tableOffset = (long)BigEndian64(header, 16);
            _blockAllocationTable = new uint[BigEndian32(header, 28)];
            _blockSize = (int)BigEndian32(header, 32);
            byte[] table = ReadAt(tableOffset, _blockAllocationTable.Length * 4);
            for (int i = 0; i < _blockAllocationTable.Length; i++)
            {
                _blockAllocationTable[i] = BigEndian32(table, i * 4);
            }
        }

        public DiskImageFileInfo Information { get; }

        /// <summary>
        /// A fixed file's content is the file up to its footer; a dynamic or differencing file's
        /// is a <see cref="DynamicStream"/> over parent (for sectors the file does not hold).
        /// </summary>
        public SparseStream OpenContent(SparseStream parent, Ownership ownsParent)
        {
            if (_type == FixedType)
            {
                return new SubStream(_stream, 0, Information.CurrentSize);
            }

            return new DynamicStream(_stream, Information.CurrentSize, _blockSize, _blockAllocationTable, parent, ownsParent);
        }

        private byte[] ReadAt(long offset, int count)
        {
            var buffer = new byte[count];
            _stream.Position = offset;
            int done = 0;
            while (done < count)
            {
                int read = _stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                done += read;
            }

            return buffer;
        }

        private static uint BigEndian32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static ulong BigEndian64(byte[] data, int offset)
        {
            return (ulong)BigEndian32(data, offset) << 32 | BigEndian32(data, offset + 4);
        }
    }
}
