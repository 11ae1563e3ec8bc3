/*
 * Contract for one partition of the Windows storage management API. It links up to its IMsftDisk
 * through Disk and down to its IMsftVolume through GetVolume, and declares the partition's
 * drive-letter and access-path actions.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A partition as MSFT_Partition describes it, and the actions on it.
    /// </summary>
    public interface IMsftPartition : IMsftObject
    {
        IMsftDisk Disk { get; }
        ulong Size { get; }
        uint PartitionNumber { get; }
        string DriveLetter { get; }
        /// <summary>
        /// MbrType and GptType are both strings; which one applies depends on the disk's
        /// PartitionStyle.
        /// </summary>
        string MbrType { get; }
        string GptType { get; }
        IEnumerable<string> AccessPaths { get; }
        bool HasDriveLetter { get; }
        bool IsOnline { get; }
        ulong Offset { get; }
        bool IsActive { get; }
        bool IsBoot { get; }
        string Guid { get; }

        IMsftVolume GetVolume();

        void BringOnline();

        void AddAccessPath(string accessPath);

        void RemoveAccessPath(string accessPath);

        /// <summary>
        /// Returns a string, the letter that was assigned.
        /// </summary>
        string AssignDriveLetter();

        void RemoveDriveLetter();

        /// <summary>
        /// Keeps the partition from getting a drive letter by default.
        /// </summary>
        void DisableDefaultDriveLetter();

        MsftPartitionSummary GetPartitionSummary();
    }
}
