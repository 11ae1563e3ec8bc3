/*
 * Describes, field by field, a fixed binary header record so that the runtime marshaler can copy
 * it between native memory and these managed fields. Sequential layout with Unicode characters and
 * 8-byte packing fixes each field's offset from its declaration order and natural alignment.
 * Inline fixed-length arrays, sized from the private constants, give the text fields their fixed
 * widths. The class has no methods, so its layout is its whole contract: field order, field types,
 * array lengths and the packing value must all match the bytes being read or written.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Replay.Common.Implementation;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    // Remove StyleCop naming errors due to hungarian notation
    // The names come from unmanaged code and is as it should be
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]

    // StyleCop complains about fields not being private; this is a win32 api interop structure
    // The fields must be the way they are and be declared public, as that is how they are declared in C++
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    public class LegacyFileHeader
    {
        /// <summary>
        /// Each constant is used only as a SizeConst below, so changing one resizes an inline array
        /// and shifts the offset of every field declared after it. The two computer-name arrays use
        /// this value plus one, which gives them 65 elements each.
        /// </summary>
        private const int TevoMaxComputerNameLength = 64;
        /// <summary>
        /// Width, in characters, of the five path-sized text arrays; with 2-byte characters each of
        /// them takes 638 bytes of the record.
        /// </summary>
        private const int TevoMaxPath = 319;
        /// <summary>
        /// Width of ProtectionGroupName only: 64 characters, or 128 bytes.
        /// </summary>
        private const int TevoMaxProtectionGroupNameLength = 64;
        /// <summary>
        /// Width of SourceDomain only: 64 characters, or 128 bytes.
        /// </summary>
        private const int TevoMaxSourceDomainLength = 64;

        // Do not StyleCop this structure declaration; StyleCop breaks the source pretty badly,
        // which ends in a build break. As a general rule, StyleCop shouldn't run on this code
        // because the code is generated to interact with native code in a specific way.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt16 HeaderLengthOld;
        /// <summary>
        /// Field order is the layout. HeaderLengthOld sits at offset 0 and this field at offset 2,
        /// and the two 16-bit fields together fill 4 bytes, so HeaderLength starts at offset 4.
        /// Inserting, removing or reordering any field moves every later offset.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt16 PadAlignSize;
        /// <summary>
        /// A 32-bit length kept next to the 16-bit HeaderLengthOld; both hold whatever was read,
        /// and nothing in this class checks one against the other or against the marshaled size of
        /// the record.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 HeaderLength;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 Version;
        /// <summary>
        /// Version and MagicNumber are carried as raw 32-bit values. No check of either happens
        /// here, so any validation must be done by the caller after the marshaler has filled the
        /// fields.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 MagicNumber;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 ConversionLength;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 OperatingSystemVersion;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 ServicePackMajor;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 ServicePackMinor;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 BuildNumber;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 Architecture;
        /// <summary>
        /// The 4-byte fields from HeaderLength through Architecture end at offset 40, so this
        /// 16-bit field sits at 40 and the 2-byte Pad after it ends at 44.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt16 CpuCount;
        /// <summary>
        /// An inline array of exactly two single bytes, copied in place and not through a
        /// reference. When marshaling to native memory, an embedded array whose length differs from
        /// SizeConst is rejected, so code that fills this class for writing must allocate exactly
        /// two bytes here. The same rule applies to Pad2 and to every character array, each with
        /// its own size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 2)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Pad;
        /// <summary>
        /// With Pack 8, a 64-bit field aligns to an 8-byte boundary. Pad ends at offset 44, so this
        /// field starts at 48, and the marshaler inserts the 4 bytes in between as implicit
        /// padding.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt64 TotalPhysicalMemoryBytes;
        /// <summary>
        /// A 32-bit value and not a bool; it is marshaled as four raw bytes and ends at offset 60.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 IsSystemDisk;
        /// <summary>
        /// IsSystemDisk ends at 60, so the same 8-byte alignment rule pushes this field up to
        /// offset 64.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt64 TotalSize;
        /// <summary>
        /// Sizes are unsigned 64-bit values, so converting one to long overflows for any value
        /// above long.MaxValue.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt64 RawDiskTotalSize;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt64 FreeSpace;
        /// <summary>
        /// Marshaled in place as 16 bytes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Guid Guid;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 Epoch;
        /// <summary>
        /// Epoch, PreviousEpoch and NextEpoch are three independent 32-bit fields, and nothing in
        /// this class ties their values together.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 PreviousEpoch;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 NextEpoch;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 FileType;
        /// <summary>
        /// ComTypes FILETIME holds two signed 32-bit halves. To get the 64-bit count of
        /// 100-nanosecond intervals since 1601 UTC, combine them as ((long)(uint)dwHighDateTime
        /// &lt;&lt; 32) | (uint)dwLowDateTime. Without the uint casts, a low half such as
        /// 0x80000000 reads as negative and sign-extends over the high word.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public System.Runtime.InteropServices.ComTypes.FILETIME EpochFileTime;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt16 CompressionLevel;
        /// <summary>
        /// Two more bytes after the 16-bit CompressionLevel, so that the level and this pad
        /// together fill 4 bytes before the 32-bit Flags.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 2)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Byte[] Pad2;
        /// <summary>
        /// A raw bit field; this class defines no meanings for its bits.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 Flags;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 VolumeSignature;
        /// <summary>
        /// Char with ArraySubType I2 marshals each element as a 2-byte value, so 319 elements take
        /// 638 bytes inline. After unmarshaling, the array always has 319 elements whatever the
        /// length of the text. The array length therefore does not mark where the text ends, and a
        /// caller turning it into a string has to find that end itself.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxPath)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] ProtectedVolumeName;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxPath)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] ProtectedVolumeGuidName;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxPath)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] ProtectedVolumeLabel;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxPath)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] ProtectedVolumeClusterGroup;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxProtectionGroupNameLength)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] ProtectionGroupName;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxPath)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] TargetPath;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxSourceDomainLength)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] SourceDomain;
        /// <summary>
        /// One element more than TevoMaxComputerNameLength, giving 65 characters or 130 bytes;
        /// SourceCluster below has the same width.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxComputerNameLength + 1)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] SourceMachine;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I2, SizeConst = TevoMaxComputerNameLength + 1)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public Char[] SourceCluster;
        /// <summary>
        /// VolumesToTransferOffset, ClusterNodesOffset, DependentVolumeGuidsOffset and
        /// EpochMetaOffset are plain 32-bit values, and this class does not resolve them against
        /// anything.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 VolumesToTransferOffset;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 ClusterNodesOffset;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 DependentVolumeGuidsOffset;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public UInt32 EpochMetaOffset;
        /// <summary>
        /// The marshaled layout of DiskGeometry forms the final part of this record, so any change
        /// to that type also changes the total size of this record.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public DiskGeometry DiskGeometry;
    }
}
