/*
 * Pins the marshalled sizes of the replay-engine message structs, blocks and file header, and
 * checks that values survive a copy through unmanaged memory. ToBytes and FromBytes use Marshal,
 * so the results follow the structs' interop layout rather than their managed layout.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Implementation.ReplayEngine;
using Replay.Common.Implementation.ReplayEngine.Message;
using Xunit;

namespace Replay.Common.Implementation.Tests.ReplayEngine
{
    public class ReplayEngineLayoutTests
    {
        [Fact]
        public void MessagesAndFileHeaderHaveTheirWireSizes()
        {
            Assert.Equal(16, Marshal.SizeOf(typeof(ReplayMessageHeader)));
            foreach (var message in new[] { typeof(EmptyMessage), typeof(GetModifiedBlocks), typeof(MountVolumeImage), typeof(ReadFileSystemMetadata), typeof(ReadOrWrite) })
            {
                // Every listed message type shares one marshalled size, so they are
                // interchangeable in a 40-byte buffer.
                Assert.Equal(40, Marshal.SizeOf(message));
            }

            Assert.Equal(16, Marshal.SizeOf(typeof(ModifiedBlock)));
            Assert.Equal(24, Marshal.SizeOf(typeof(DiskGeometry)));
            Assert.Equal(3888, Marshal.SizeOf(typeof(LegacyFileHeader)));
            // The enum value is fixed because it is written into the header's Type field.
            Assert.Equal(1207, (int)MessageType.ReadFileSystemMetadata);
        }

        [Fact]
        public void HeadersRoundTripThroughNativeMemory()
        {
            var header = new ReplayMessageHeader
            {
                MajorVersion = ReplayMessageHeader.ExpectedMajorVersion,
                MinorVersion = ReplayMessageHeader.ExpectedMinorVersion,
                MagicNumber = ReplayMessageHeader.ExpectedMagicNumber,
                Type = (uint)MessageType.SendModifiedBlocks,
                Status = 5,
            };
            var bytes = ToBytes(header, 16);
            // Only the leading 12 bytes are compared with a fixed sequence, so reordering the
            // version or magic fields or changing their constants breaks this check. The whole
            // header must still round trip at 427.
            Assert.Equal(new byte[] { 0, 0, 4, 0, 0x5b, 0x1e, 0xf1, 0xcd, 0xb6, 0x04, 0, 0 }, new ArraySegment<byte>(bytes, 0, 12));
            Assert.Equal(header, FromBytes<ReplayMessageHeader>(bytes));

            // Only three characters are copied; the rest stay '\0', which the comparison trims
            // after the round trip.
            var name = new char[319];
            "E:\\".CopyTo(0, name, 0, 3);
            var file = new LegacyFileHeader { MagicNumber = 0xfeed, Guid = Guid.NewGuid(), Epoch = 12, ProtectedVolumeName = name };
            // A nested struct field of a local variable can be set in place; the value must come
            // back through the marshalled copy.
            file.DiskGeometry.BytesPerSector = 4096;
            var back = FromBytes<LegacyFileHeader>(ToBytes(file, 3888));
            Assert.Equal(new object[] { 0xfeedu, file.Guid, 12u, "E:\\", 4096u },
                new object[] { back.MagicNumber, back.Guid, back.Epoch, new string(back.ProtectedVolumeName).TrimEnd('\0'), back.DiskGeometry.BytesPerSector });
        }

        /// <summary>
        /// size must be at least the marshalled size of value; the false argument skips freeing old
        /// contents because the block is fresh.
        /// </summary>
        private static byte[] ToBytes(object value, int size)
        {
            var native = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, native, false);
                var bytes = new byte[size];
                Marshal.Copy(native, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>
        /// The array is pinned so the GC cannot move it while PtrToStructure reads from its
        /// address.
        /// </summary>
        private static T FromBytes<T>(byte[] bytes)
        {
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
