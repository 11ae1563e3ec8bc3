/*
 * Checks three pieces of the Win32 interop layer: value equality of DiskExtent, the transfer of a
 * native file handle from a SaferFileHandle to a FileHandle, and the marshalled byte layout of the
 * disk-attribute and virtual-disk request structs. Each test builds its own inputs and shares no
 * state with the others. The handle test writes a real temporary file and removes it in a finally
 * block, even when an assertion fails. The layout tests read offsets through Marshal.OffsetOf and
 * sizes through Marshal.SizeOf, so they pin what the marshaller actually produces on the running
 * platform.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;
using Replay.Common.Implementation.Win32Api;
using Replay.Common.Implementation.Win32Api.NativeTypes;
using Xunit;

namespace Replay.Common.Implementation.Tests.Win32Api
{
    public class Win32ApiTests
    {
        /// <summary>
        /// Equality needs all three fields to match, and equal extents must also give equal hash
        /// codes so they behave as dictionary keys.
        /// </summary>
        [Fact]
        public void DiskExtentsAreEqualOnlyWhenDiskOffsetAndLengthMatch()
        {
            var extent = new DiskExtent { DiskNumber = 1, StartingOffset = 4096, ExtentLength = 8192 };
            var same = new DiskExtent { DiskNumber = 1, StartingOffset = 4096, ExtentLength = 8192 };

            Assert.True(extent == same);
            Assert.True(extent.Equals((object)same));
            Assert.Equal(extent.GetHashCode(), same.GetHashCode());

            // Each of these three extents differs from the original in exactly one field, so each
            // field is shown to take part in equality on its own.
            Assert.True(extent != new DiskExtent { DiskNumber = 2, StartingOffset = 4096, ExtentLength = 8192 });
            Assert.True(extent != new DiskExtent { DiskNumber = 1, StartingOffset = 8192, ExtentLength = 8192 });
            Assert.True(extent != new DiskExtent { DiskNumber = 1, StartingOffset = 4096, ExtentLength = 4096 });
            Assert.False(extent.Equals("not an extent"));
        }

        [Fact]
        public void FileHandleTakesOverTheNativeHandleOfASaferFileHandle()
        {
            // A GUID file name under the temp folder keeps parallel or repeated runs from
            // colliding on the same file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, "handle data");
            try
            {
                SafeFileHandle owned;
                using (var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read))
                {
                    var raw = stream.SafeFileHandle.DangerousGetHandle();
                    var saferHandle = new SaferFileHandle(raw, false);
                    // The interface's DangerousGetHandle must return the exact raw value the
                    // wrapper was built with.
                    Assert.Equal(raw, ((ISaferFileHandle)saferHandle).DangerousGetHandle());

                    var fileHandle = new FileHandle(saferHandle, path);
                    // The file handle now owns the descriptor; the stream must not close it too.
                    stream.SafeFileHandle.SetHandleAsInvalid();
                    // The SafeFileHandle is kept in a local because the FileHandle clears its own
                    // property on disposal, and the closed state is checked afterwards.
                    owned = fileHandle.SafeFileHandle;
                    Assert.Equal(path, fileHandle.Name);

                    // The reader goes through a second, non-owning SafeFileHandle, so it can prove
                    // the handle still reads the file without closing it when the reader is
                    // disposed.
                    using (var reader = new StreamReader(new FileStream(new SafeFileHandle(owned.DangerousGetHandle(), false), System.IO.FileAccess.Read)))
                    {
                        Assert.Equal("handle data", reader.ReadToEnd());
                    }

                    // The second Dispose must not throw, and after disposal the handle is closed
                    // and the property is null.
                    fileHandle.Dispose();
                    fileHandle.Dispose();
                    Assert.True(owned.IsClosed);
                    Assert.Null(fileHandle.SafeFileHandle);

                    // Not owning its handle, the safer handle closes nothing natively when disposed.
                    saferHandle.Dispose();
                    Assert.True(((ISaferFileHandle)saferHandle).IsClosed);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SetDiskAttributesRequestCarriesSixtyFourBitAttributes()
        {
            // TakeOfflineWritable sends this request. SET_DISK_ATTRIBUTES holds the attributes and
            // the mask as DWORDLONGs, one after the other, and Version holds the request's size.
            // (Mono marshals the BOOLEAN[3] padding wider than Windows does, so the absolute
            // offsets are not checked here.)
            var request = new SetDiskAttributes
            {
                Version = (uint)Marshal.SizeOf(typeof(SetDiskAttributes)),
                Attributes = DiskAttributes.Offline,
                AttributesMask = DiskAttributes.ReadOnly | DiskAttributes.Offline
            };

            // Offsets come from the marshaller rather than constants, so padding differences
            // between runtimes do not break the byte checks.
            byte[] bytes = Win32.Serialize(request);
            int attributes = (int)Marshal.OffsetOf(typeof(SetDiskAttributes), "Attributes");
            int mask = (int)Marshal.OffsetOf(typeof(SetDiskAttributes), "AttributesMask");

            // Version is set to the marshalled size, so it must equal both the length of the
            // serialized buffer and the first four bytes of that buffer.
            Assert.Equal(request.Version, (uint)bytes.Length);
            Assert.Equal(request.Version, BitConverter.ToUInt32(bytes, 0));
            // An 8-byte gap between the two fields shows that Attributes is stored as a full
            // 64-bit value and is not truncated.
            Assert.Equal(8, mask - attributes);
            // The expected values are 1 for Offline on its own and 3 for the mask that combines
            // ReadOnly and Offline, each read as a 64-bit little-endian number.
            Assert.Equal(1ul, BitConverter.ToUInt64(bytes, attributes));
            Assert.Equal(3ul, BitConverter.ToUInt64(bytes, mask));
        }

        [Fact]
        public void VirtualDiskParametersHaveTheVirtDiskLayout()
        {
            // Unions of GET_VIRTUAL_DISK_INFO and CREATE_VIRTUAL_DISK_PARAMETERS hold 64-bit
            // members, so they start at offset 8, not right after the 4-byte Version.
            Assert.Equal(8, (int)Marshal.OffsetOf(typeof(GetVirtualDiskInfoIdentifier), "Identifier"));
            // These sizes and offsets fix the native layout, so a change to a field's type, its
            // order or the struct's packing makes one of these asserts fail.
            Assert.Equal(8, (int)Marshal.OffsetOf(typeof(GetVirtualDiskInfoVersionSize), "Size"));
            Assert.Equal(32, Marshal.SizeOf(typeof(GetVirtualDiskInfoVersionSize)));
            Assert.Equal(8, (int)Marshal.OffsetOf(typeof(CreateVirtualDiskParametersVersion1), "UniqueId"));
            Assert.Equal(24, (int)Marshal.OffsetOf(typeof(CreateVirtualDiskParametersVersion2), "MaximumSize"));
            Assert.Equal(20, Marshal.SizeOf(typeof(VirtualStorageType)));
            Assert.Equal(28, Marshal.SizeOf(typeof(OpenVirtualDiskParametersVersion2)));
        }
    }
}
