namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// A disk's geometry (DISK_GEOMETRY) and its size in bytes (DiskSize of DISK_GEOMETRY_EX).
    /// </summary>
    public struct DiskGeometryInfo
    {
        public long Cylinders { get; set; }

        public MediaType MediaType { get; set; }

        public uint TracksPerCylinder { get; set; }

        public uint SectorsPerTrack { get; set; }

        public uint BytesPerSector { get; set; }

        public ulong Capacity { get; set; }
    }
}
