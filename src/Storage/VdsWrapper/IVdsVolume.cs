/*
 * Exposes one volume: identity, mount state, label, device name, drive letter, type, file system,
 * status, flags and space figures, plus its access paths and plexes. It also supports shrinking,
 * deleting, formatting, adding and removing access paths, and clearing flags.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Storage.Vds;

    public interface IVdsVolume
    {
        Guid Id { get; }
        bool IsMounted { get; }
        string Label { get; }
        string DeviceName { get; }
        /// <summary>
        /// The setter lets callers assign the drive letter as well as read it.
        /// </summary>
        char DriveLetter { get; set; }
        /// <summary>
        /// These space figures are counted in allocation units, not bytes. With a 4,096-byte unit,
        /// 1,000 available units come to 4,096,000 bytes.
        /// </summary>
        ulong AllocationUnitSize { get; }
        ulong TotalAllocationUnits { get; }
        ulong AvailableAllocationUnits { get; }
        ulong TotalSpace { get; }
        VolumeType Type { get; }
        FileSystemType FileSystemType { get; }
        VolumeStatus Status { get; }
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Flags",
            Justification = "These are the volume flags.  No one will confuse this with the Flags attribute")]
        VolumeFlags Flags { get; }
        ICollection<string> AccessPaths { get; }
        ICollection<IVdsVolumePlex> Plexes { get; }

        /// <summary>
        /// Pairs with Shrink, which takes a count of bytes to remove.
        /// </summary>
        ulong QueryMaxReclaimableBytes();

        void Shrink(ulong numberOfBytesToRemove);

        void Delete(bool forceDismount);

        void AddAccessPath(string path);

        void DeleteAccessPath(string path, bool force);

        void Format(FileSystemType type, string label, uint unitAllocationSize, bool force, bool quickFormat, bool enableCompression);
        void ClearFlags(VolumeFlags flags);
    }
}
