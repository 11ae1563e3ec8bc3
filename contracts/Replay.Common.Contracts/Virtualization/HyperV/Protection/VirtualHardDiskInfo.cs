/*
 * An immutable record set once through the constructor, which checks none of its arguments. Format
 * is worked out from Path's extension on each read, ignoring case: .vhdx and .avhdx give VHDX,
 * .vhds gives VHDSet, and anything else, even no extension, gives VHD.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Virtualization.HyperV.Protection.V2012;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// What Msvm_VirtualHardDiskSettingData tells of a virtual hard disk. The format follows the
    /// file's extension.
    /// </summary>
    public class VirtualHardDiskInfo
    {
        public VirtualHardDiskInfo(string path, string parentPath, long maxInternalSize, VirtualHardDiskType type, Guid virtualDiskId)
        {
            Path = path;
            ParentPath = parentPath;
            MaxInternalSize = maxInternalSize;
            Type = type;
            VirtualDiskId = virtualDiskId;
        }

        public string Path { get; }

        /// <summary>Empty unless the disk is differencing.</summary>
        public string ParentPath { get; }

        public long MaxInternalSize { get; }

        public VirtualHardDiskType Type { get; }

        public Guid VirtualDiskId { get; }

        public VirtualHardDiskFormat Format
        {
            get
            {
                // GetExtension returns null for a null Path, so the coalesce makes a missing path
                // give VHD instead of throwing.
                string extension = System.IO.Path.GetExtension(Path) ?? string.Empty;
                // For example disk.AVHDX yields ".AVHDX", which matches here, so a checkpoint file
                // counts as VHDX.
                if (extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".avhdx", StringComparison.OrdinalIgnoreCase))
                {
                    return VirtualHardDiskFormat.VHDX;
                }

                return extension.Equals(".vhds", StringComparison.OrdinalIgnoreCase) ? VirtualHardDiskFormat.VHDSet : VirtualHardDiskFormat.VHD;
            }
        }
    }
}
