using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Replay.Common.Implementation.Virtualization.Vhd;
using Xunit;

namespace Replay.Common.Implementation.Tests.Vhd
{
    /// <summary>
    /// A fixed VHD (as Azure page blobs hold) and a differencing VHD over it, written here as the
    /// VHD specification lays them out: the merge copies the sectors the snapshot holds.
    /// </summary>
    public class VhdMergeTests
    {
        private const int BaseSize = 16 * 1024;
        private const int BlockSize = 4096;

        internal static byte[] Footer(long size, int type, long dataOffset)
        {
            var footer = new byte[512];
            Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
            BigEndian(footer, 16, dataOffset, 8);
            BigEndian(footer, 40, size, 8);
            BigEndian(footer, 48, size, 8);
            BigEndian(footer, 60, type, 4);
            BigEndian(footer, 12, 0x10000, 4);
            Checksum(footer, 0, 512, 64);
            return footer;
        }

        /// <summary>The ones' complement of the byte sum of a structure, written at its checksum field.</summary>
        private static void Checksum(byte[] data, int offset, int length, int field)
        {
            BigEndian(data, offset + field, ~data.Skip(offset).Take(length).Sum(b => (long)b), 4);
        }

        private static void BigEndian(byte[] data, int offset, long value, int length)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8)
            {
                data[offset + i] = (byte)value;
            }
        }

        /// <summary>
        /// Footer copy, dynamic header, 4-entry table, then block 1 (bitmap and data) at sector 4
        /// holding sectors 2 and 3 of the block.
        /// </summary>
        internal static byte[] Snapshot()
        {
            var file = new byte[512 + 1024 + 512 + 512 + BlockSize + 512];
            Footer(BaseSize, 4, 512).CopyTo(file, 0);
            Encoding.ASCII.GetBytes("cxsparse").CopyTo(file, 512);
            BigEndian(file, 512 + 8, -1, 8);
            BigEndian(file, 512 + 16, 1536, 8);
            BigEndian(file, 512 + 28, 4, 4);
            BigEndian(file, 512 + 32, BlockSize, 4);
            BigEndian(file, 512 + 24, 0x10000, 4);
            Checksum(file, 512, 1024, 36);
            for (int block = 0; block < 4; block++)
            {
                BigEndian(file, 1536 + block * 4, block == 1 ? 4 : uint.MaxValue, 4);
            }

            file[2048] = 0x30;
            for (int i = 2048 + 512 + 1024; i < 2048 + 512 + 2048; i++)
            {
                file[i] = 0xAB;
            }

            Footer(BaseSize, 4, 512).CopyTo(file, file.Length - 512);
            return file;
        }

        [Fact]
        public void MergesASnapshotIntoItsBase()
        {
            var content = new byte[BaseSize];
            new Random(7).NextBytes(content);
            byte[] baseFile = content.Concat(Footer(BaseSize, 2, -1)).ToArray();
            var target = new MemoryStream(baseFile.ToArray());
            IVhdVirtualDiskMerger merger = new VhdVirtualDiskMergerFactory().Create(1024);

            merger.MergeSnapshotIntoBaseDisk(new MemoryStream(Snapshot()), new MemoryStream(baseFile), target, CancellationToken.None);

            byte[] expected = baseFile.ToArray();
            for (int i = BlockSize + 1024; i < BlockSize + 2048; i++)
            {
                expected[i] = 0xAB;
            }

            Assert.Equal(expected, target.ToArray());

            // A fixed file holds no layer of its own to merge.
            Assert.Throws<InvalidOperationException>(() => merger.MergeSnapshotIntoBaseDisk(
                new MemoryStream(baseFile), new MemoryStream(baseFile), new MemoryStream(baseFile.ToArray()), CancellationToken.None));
        }
    }
}
