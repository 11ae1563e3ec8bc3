namespace Replay.Common.Implementation.Storage
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>Represents a wrapper for Win32_Packed_BootSector.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nothing to compare")]
    public struct PackedBootSector
    {
        /// <summary>Gets or sets the jump.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Jump;

        /// <summary>Gets or sets the Oem.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Oem;

        /// <summary>Gets or sets the bytes per sector.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort BytesPerSector;

        /// <summary>Gets or sets the sectors per cluster.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte SectorsPerCluster;

        /// <summary>Gets or sets the reserved sectors.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort ReservedSectors;

        /// <summary>Gets or sets the fats.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte Fats;

        /// <summary>Gets or sets the root entries.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort RootEntries;

        /// <summary>Gets or sets the sectors.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort Sectors;

        /// <summary>Gets or sets the media.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte Media;

        /// <summary>Gets or sets the sectors per fat.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort SectorsPerFat;

        /// <summary>Gets or sets the sectors per track.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort SectorsPerTrack;

        /// <summary>Gets or sets the Heads.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort Heads;

        /// <summary>Gets or sets the hidden sectors.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint HiddenSectors;

        /// <summary>Gets or sets the large sectors.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint LargeSectors;

        /// <summary>Gets or sets the large sectors per fat.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint LargeSectorsPerFat;

        /// <summary>Gets or sets the sector count.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ulong SectorCount;
    }
}
