/*
 * Translates a cluster range on an LVM striped logical volume into physical pieces. The byte range
 * is cut at stripe boundaries, and consecutive strides are dealt round-robin across the segment's
 * stripes. The constructor finds the logical volume by GUID name, together with its group, and
 * throws when none matches. Each translation reads the single segment's stripe list and stripe
 * size.
 */
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Replay.Common.Implementation.Storage
{
    public class LogicalToPhysicalTranslatorLvmStripped : ILogicalToPhysicalTranslator
    {
        private const uint BlockSize = 512u;
        private readonly Contracts.Metadata.Storage.Volume _volume;
        private readonly LogicalVolume _logicalVolume;
        private readonly PhysicalVolumeGroup _physicalVolumeGroup;

        public LogicalToPhysicalTranslatorLvmStripped(Contracts.Metadata.Storage.Volume volume, LvmMetadata lvmMetadata)
        {
            _volume = volume;

            foreach (PhysicalVolumeGroup group in lvmMetadata.VolumeGroups)
            {
                // The first group that contains the GUID name wins. SingleOrDefault throws if one
                // group holds that name twice.
                _logicalVolume = group.LogicalVolumes.SingleOrDefault(lv => lv.WindowsGuidName == volume.Name.GuidName);
                if (_logicalVolume != null)
                {
                    _physicalVolumeGroup = group;
                    break;
                }
            }

            if (_physicalVolumeGroup == null || _logicalVolume == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Volume with guid name '{0}' is not an LVM logical volume", volume.Name.GuidName));
            }
        }

        public ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            var result = new List<LogicalToPhysicalMapping>();

            LogicalVolumeSegment segment = _logicalVolume.Segments.Single(); // assume a single segment in LV (reasonable for data volumes)
            var stripes = segment.Stripes.ToList();
            var stripeSize = segment.StripeSize * BlockSize; // stripe size (aka stride size) in sectors => bytes

            var offset = clusterOffset * _volume.AllocationUnitSize; // in bytes
            var length = clusterLength * _volume.AllocationUnitSize; // in bytes
            // The piece count comes from the start's remainder within its stride plus the byte length,
            // as a ceiling taken in double. For example, 8 clusters of 4096 bytes from a stride
            // boundary with a 65536-byte stride give 1 piece.
            var rangeCount = (ulong)Math.Ceiling(((double)(offset % stripeSize + length) / stripeSize)); // need to split into stripeSize chunks

            for (var i = 0u; i < rangeCount; i++)
            {
                // These are the position within the current stride and that stride's index from
                // the volume start. Each pass works from the offset left by the previous pass.
                var strideRemainder = offset % stripeSize;
                var strideNumber = offset / stripeSize;

                // Stride n lands on stripe n mod the stripe count, n div the stripe count strides
                // into that stripe. For example, with 3 stripes, stride 7 lands on stripe 1 at 2
                // strides in.
                var physicalStripeIndex = strideNumber <= (ulong)(stripes.Count() - 1) ? strideNumber : strideNumber % (ulong)stripes.Count();
                var physicalStripeOffset = strideNumber <= (ulong)(stripes.Count() - 1) ? 0 : (strideNumber / (ulong)stripes.Count()) * stripeSize;

                LogicalVolumeSegmentStripe stripe = stripes[(int)physicalStripeIndex];
                PhysicalVolume volume = _physicalVolumeGroup.PhysicalVolumes.Single(p => p.Number == stripe.PhysicalVolumeNumber);

                // The stripe's start in sectors is the device start, plus the physical extent
                // start, plus the start extent times the group extent size. That start is turned
                // into bytes, advanced by the stride offset and the remainder, and divided back
                // into 512-byte sectors.
                var totalPhysicalSectorOffset = ((volume.DeviceStart + volume.PhysicalExtentStart + (stripe.StartExtent * _physicalVolumeGroup.ExtentSize)) * 512 + physicalStripeOffset + strideRemainder) / 512;
                // A piece covers its clusters to the end of its stride, rounded up. A 65536-byte
                // stride entered 4096 bytes in, with 4096-byte clusters, gives 15.
                var totalLogicalLength = (ulong)Math.Ceiling(((double)(stripeSize - strideRemainder)) / _volume.AllocationUnitSize);
                var translatedLogicalOffset = (offset / _volume.AllocationUnitSize);

                var map = new LogicalToPhysicalMapping()
                {
                    PhysicalSectorOffset = totalPhysicalSectorOffset,
                    LogicalClusterOffset = translatedLogicalOffset,
                    LogicalClusterLength = totalLogicalLength,
                    DiskNumber = volume.PhysicalDiskNumber
                };

                result.Add(map);

                // Advancing by the rest of the stride puts every later pass on a stride boundary,
                // so only the first piece can start mid-stride.
                offset += (stripeSize - strideRemainder);
                length -= (stripeSize - strideRemainder);
            }

            return result;
        }
    }
}
