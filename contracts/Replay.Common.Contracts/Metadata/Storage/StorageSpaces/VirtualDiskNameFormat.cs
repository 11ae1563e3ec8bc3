/*
 * How a virtual disk's Name is formatted, ranging from SCSI VPD page 83 designator types to NAA,
 * EUI-64 and T10 vendor ids; 0 is Unknown.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.NameFormat numbers.
    /// </summary>
    public enum VirtualDiskNameFormat : ushort
    {
        Unknown = 0,
        Other = 1,
        VPD83NAA6 = 2,
        VPD83NAA5 = 3,
        VPD83Type2 = 4,
        VPD83Type1 = 5,
        VPD83Type0 = 6,
        SNVM = 7,
        NodeWWN = 8,
        NAA = 9,
        EUI64 = 10,
        T10VID = 11
    }
}
