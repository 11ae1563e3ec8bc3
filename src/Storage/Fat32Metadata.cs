namespace Replay.Common.Implementation.Storage
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>Represents the FAT32 specific boot sector metadata.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nothing to compare")]
    public struct Fat32Metadata
    {
        /// <summary>Gets or sets the fat32 size.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public uint Fat32Size;

        /// <summary>Gets or sets extended flags.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public ushort ExtFlags;

        /// <summary>Gets or sets fat32 version.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public ushort FsVersion;

        /// <summary>Gets or sets root cluster number.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public uint RootCluster;

        /// <summary>Gets or sets fat32 file system info.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public ushort FsInfo;

        /// <summary>Gets or sets Bk Boot Sector.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Bk", Justification = "Spelling is correct")]
        public ushort BkBootSector;

        /// <summary>Reserved array of bytes with size of 12.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public char[] Reserved;

        /// <summary>Gets or sets drive number.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public byte DriveNumber;

        /// <summary>Reserved byte 1.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is native structure")]
        public byte Reserved1;
    }
}
