namespace Replay.Common.Implementation.ReplayEngine
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DiskGeometry definition
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "I am not going to compare it")]
    public struct DiskGeometry
    {
        /// <summary>
        /// cylinders in the disk
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ulong Cylinders;

        /// <summary>
        /// Type of media the drive is (fixed, RAM, etc)
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint MediaType;

        /// <summary>
        /// Number of tracks per cylinder
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint TracksPerCylinder;

        /// <summary>
        /// Number of sectors on each track
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint SectorsPerTrack;

        /// <summary>
        /// Number of bytes in each sector on the volume
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint BytesPerSector;
    }
}
