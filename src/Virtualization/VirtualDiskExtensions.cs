/*
 * Extension methods that read identity, mode, location and parent-chain data from a VMware
 * VirtualDisk by testing its backing against three recognized kinds: flat version 2, sparse
 * version 2 and raw disk mapping version 1. Each accessor tries those kinds in that order. It
 * returns null or false when the backing is none of them, so a caller that needs a hard failure
 * can call CheckBackingInfoType first. GetRootParent uses the private GetParentBackingInfo to step
 * up the parent chain one link at a time. No method keeps state between calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities;
using VimApi;

namespace Replay.Common.Implementation.Virtualization
{
    /// <summary>
    /// Every public method reads disk.backing directly, so calling any of them on a null disk
    /// throws NullReferenceException.
    /// </summary>
    public static class VirtualDiskExtensions
    {
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's ok")]
        public static string GetId(this VirtualDisk disk)
        {
            // Builds the text from the backing's uuid followed by the device key, passes it
            // through ToGuid(true) and formats the result. For uuid "abc" and key 2000 the text is
            // "abc2000", so two disks sharing one backing uuid but with different keys get
            // different ids. A null uuid concatenates as empty, leaving only the key text.
            var flatBackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (flatBackingInfo != null)
                return (flatBackingInfo.uuid + disk.key).ToGuid(true).ToString();

            var sparseBackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (sparseBackingInfo != null)
                return (sparseBackingInfo.uuid + disk.key).ToGuid(true).ToString();

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return (virtualDiskRawDiskMappingVer1BackingInfo.uuid + disk.key).ToGuid(true).ToString();

            // Any other backing kind, including a null backing, returns null without calling
            // ToGuid.
            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static string GetUuid(this VirtualDisk disk)
        {
            // Returns the uuid exactly as stored, unlike GetId, which adds the device key and
            // converts the result.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.uuid;

            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.uuid;

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.uuid;

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's ok")]
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "It's ok")]
        public static string GetChangeId(this VirtualDisk disk)
        {
            // Returns the backing's changeId unchanged. Null comes back both for an unrecognized
            // backing and for a recognized backing whose changeId is null, and the result does not
            // tell the two apart.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.changeId;

            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.changeId;

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.changeId;

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static bool IsIndependent(this VirtualDisk disk)
        {
            // Matches disk modes that begin with "independent", ignoring case, so
            // "independent_persistent" and "independent_nonpersistent" give true while
            // "persistent" gives false. A null diskMode on a recognized backing throws
            // NullReferenceException instead of returning false.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.diskMode.StartsWith("independent", StringComparison.OrdinalIgnoreCase);
            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.diskMode.StartsWith("independent", StringComparison.OrdinalIgnoreCase);
            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.diskMode.StartsWith("independent", StringComparison.OrdinalIgnoreCase);

            // An unrecognized or null backing counts as not independent.
            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "There are different conditions")]
        public static bool IsNonPersistent(this VirtualDisk disk)
        {
            // Tests the end of diskMode, so both "nonpersistent" and "independent_nonpersistent"
            // give true. A disk can therefore be independent and non-persistent at once, and this
            // check works apart from IsIndependent.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.diskMode.EndsWith("nonpersistent", StringComparison.OrdinalIgnoreCase);
            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.diskMode.EndsWith("nonpersistent", StringComparison.OrdinalIgnoreCase);
            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.diskMode.EndsWith("nonpersistent", StringComparison.OrdinalIgnoreCase);

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static void CheckBackingInfoType(this VirtualDisk disk)
        {
            // A null backing also throws, because an is test on null is false for every type. Once
            // this passes, the other accessors take their typed branches instead of the null or
            // false returns.
            if (!(disk.backing is VirtualDiskFlatVer2BackingInfo ||
                disk.backing is VirtualDiskSparseVer2BackingInfo ||
                disk.backing is VirtualDiskRawDiskMappingVer1BackingInfo))
                throw new InvalidOperationException("Invalid virtual disk backing info");
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static VirtualDeviceFileBackingInfo GetRootParent(this VirtualDisk disk)
        {
            // Starts from the disk's immediate parent rather than its own backing, so a disk with
            // no parent yields null, not itself.
            var backingInfo = GetParentBackingInfo(disk.backing);
            // Climbs while the current link has a recognized parent. For a chain child, mid, base
            // it moves to mid, then to base, finds no parent of base and returns base. A parent of
            // a type outside the three kinds stops the climb and is itself returned as the root.
            while (backingInfo != null)
            {
                var parentBackingInfo = GetParentBackingInfo(backingInfo);
                if (parentBackingInfo != null)
                    backingInfo = parentBackingInfo;
                else
                    break;
            }

            return backingInfo;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static string GetContentId(this VirtualDisk disk)
        {
            // Returns the contentId exactly as stored, or null when the backing is unrecognized.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.contentId;

            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.contentId;

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.contentId;

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static string GetFileName(this VirtualDisk disk)
        {
            // Returns the backing's fileName, trying the same three kinds in the same order as the
            // other accessors.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.fileName;

            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.fileName;

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.fileName;

            return null;
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "This is VMware term")]
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastores", Justification = "This is VMware term")]
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "This is extension method and I need exactly this type")]
        public static string GetDatastoreId(this VirtualDisk disk)
        {
            // Returns the Value of the backing's datastore managed object reference. A recognized
            // backing whose datastore reference is null throws NullReferenceException instead of
            // returning null.
            var virtualDiskFlatVer2BackingInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.datastore.Value;

            var virtualDiskSparseVer2BackingInfo = disk.backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.datastore.Value;

            var virtualDiskRawDiskMappingVer1BackingInfo = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.datastore.Value;

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "It's Ok")]
        public static bool SupportsAllocatedBlocksQuery(this VirtualDisk disk)
        {
            // Only a raw disk mapping backing is excluded, so a null or unrecognized backing still
            // reports true, unlike the other checks here, which return false.
            return !(disk.backing is VirtualDiskRawDiskMappingVer1BackingInfo);
        }

        /// <summary>
        /// Takes the base backing type so it can be applied both to the disk's own backing and to a
        /// parent returned by an earlier step. Returns null for any backing outside the three
        /// kinds.
        /// </summary>
        private static VirtualDeviceFileBackingInfo GetParentBackingInfo(VirtualDeviceBackingInfo backing)
        {
            var virtualDiskFlatVer2BackingInfo = backing as VirtualDiskFlatVer2BackingInfo;
            if (virtualDiskFlatVer2BackingInfo != null)
                return virtualDiskFlatVer2BackingInfo.parent;
            var virtualDiskSparseVer2BackingInfo = backing as VirtualDiskSparseVer2BackingInfo;
            if (virtualDiskSparseVer2BackingInfo != null)
                return virtualDiskSparseVer2BackingInfo.parent;
            var virtualDiskRawDiskMappingVer1BackingInfo = backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (virtualDiskRawDiskMappingVer1BackingInfo != null)
                return virtualDiskRawDiskMappingVer1BackingInfo.parent;
            return null;
        }
    }
}
