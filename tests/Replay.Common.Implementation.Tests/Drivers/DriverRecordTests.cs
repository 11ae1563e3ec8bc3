/*
 * Checks that two driver records keep the byte layout the driver reads, by marshalling them to
 * unmanaged memory and reading fields back at fixed offsets. For the Linux volume record it also
 * shows that the checksum covers the bytes after it, so a field changed without updating the
 * checksum fails verification.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Implementation.Drivers;
using Xunit;

namespace Replay.Common.Implementation.Tests.Drivers
{
    public class DriverRecordTests
    {
        [Fact]
        public void LinuxVolumeRecordChecksumsTheBytesAfterItsChecksum()
        {
            var id = new Guid(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
            var record = new VolumeMetadataLinux(id, VolumeStateFlagsLinux.Enabled | VolumeStateFlagsLinux.Clean, 5, 4, 3, true);

            // 136 (id) + 3 (flags) + 5 + 4 + 3 (epochs) + 1 (was exported)
            Assert.Equal(152u, record.Checksum);
            record.VerifyChecksum();
            Assert.True(record == new VolumeMetadataLinux(id, VolumeStateFlagsLinux.Enabled | VolumeStateFlagsLinux.Clean, 5, 4, 3, true));

            // The record as the driver reads it back, with its epoch changed but not its checksum.
            var size = Marshal.SizeOf(typeof(VolumeMetadataLinux));
            Assert.Equal(40, size);
            var native = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(record, native, false);
                // Epoch is at byte 24 of the 40-byte layout, as the next assertion confirms. The
                // stored checksum stays 152, so the record no longer matches it.
                Marshal.WriteInt32(native, 24, 6);
                var changed = (VolumeMetadataLinux)Marshal.PtrToStructure(native, typeof(VolumeMetadataLinux));
                Assert.Equal(6u, changed.Epoch);
                Assert.True(changed != record);
                Assert.Throws<InvalidOperationException>(() => changed.VerifyChecksum());
            }
            finally
            {
                // Freed in finally so the unmanaged block is released even when an assertion
                // throws.
                Marshal.FreeHGlobal(native);
            }
        }

        [Fact]
        public void DriverMetadataHoldsItsLogPathInline()
        {
            var metadata = new DriverMetadata { Epoch = 9, DeviceGuid = Guid.NewGuid(), LogPath = @"C:\log", RestoredEpoch = 7, PreviousEpoch = 8 };

            // Five 32-bit fields, the GUID, WCHAR[MaxLogFilePath], two 32-bit fields.
            var size = Marshal.SizeOf(typeof(DriverMetadata));
            // The 36 is 5 × 4 bytes plus the 16-byte GUID, and the trailing 8 is the two 32-bit
            // fields.
            Assert.Equal(36 + 2 * (int)DriverMetadata.MaxLogFilePath + 8, size);
            var native = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(metadata, native, false);
                // The path starts right after the GUID and ends at its null terminator inside the
                // fixed buffer.
                Assert.Equal(@"C:\log", Marshal.PtrToStringUni(native + 36));
                // RestoredEpoch is the first of the two trailing fields; the round trip below
                // checks the other fields.
                Assert.Equal(7, Marshal.ReadInt32(native, size - 8));
                var back = (DriverMetadata)Marshal.PtrToStructure(native, typeof(DriverMetadata));
                Assert.Equal(new object[] { 9u, metadata.DeviceGuid, @"C:\log", 8u }, new object[] { back.Epoch, back.DeviceGuid, back.LogPath, back.PreviousEpoch });
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }
    }
}
