/*
 * Picks the logical-to-physical translator for a volume. When Linux agent metadata carries LVM
 * metadata and one of its logical volumes matches the volume's GUID name, a striped segment
 * selects the striped translator and any other layout selects the mapping-list translator. In
 * every other case the choice rests only on how many mappings the volume has.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Storage;
using System.Linq;

namespace Replay.Common.Implementation.Storage
{
    public class LogicalToPhysicalTranslatorFactory : ILogicalToPhysicalTranslatorFactory
    {
        private readonly AgentMetadata _agentMetadata;

        public LogicalToPhysicalTranslatorFactory(AgentMetadata agentMetadata)
        {
            _agentMetadata = agentMetadata;
        }

        public ILogicalToPhysicalTranslator Create(Contracts.Metadata.Storage.Volume volume, IEnumerable<IDiskMetadata> disks, IEnumerable<LogicalToPhysicalMapping> volumeMappings, uint volumeAllocationUnitSize)
        {
            ILogicalToPhysicalTranslator translator = null;

            var linuxAgentMetadata = _agentMetadata as AgentMetadataLinux;
            if (linuxAgentMetadata != null && linuxAgentMetadata.LvmMetadata != null)
            {
                LvmMetadata lvmMetadata = linuxAgentMetadata.LvmMetadata;

                // SingleOrDefault throws if two logical volumes, across all groups, share the
                // volume's GUID name. No match leaves the translator null, so the fallback below
                // decides.
                var currentVolumeLogicalVolume = lvmMetadata.VolumeGroups.SelectMany(g => g.LogicalVolumes).SingleOrDefault(lv => lv.WindowsGuidName == volume.Name.GuidName);
                if (currentVolumeLogicalVolume != null)
                {
                    // A single striped segment among several is enough to choose the striped
                    // translator.
                    if (currentVolumeLogicalVolume.Segments.Any(s => s.Type == LogicalVolumeSegmentType.Striped))
                    {
                        translator = new LogicalToPhysicalTranslatorLvmStripped(volume, lvmMetadata);
                    }
                    else
                    {
                        translator = new LogicalToPhysicalTranslatorLvm(disks, volumeMappings, volumeAllocationUnitSize);
                    }
                }
            }

            if (translator == null)
            {
                // Two or more mappings use the list-walking translator, and zero or one goes to
                // the simple translator.
                if (volumeMappings.Count() > 1)
                {
                    translator = new LogicalToPhysicalTranslatorLvm(disks, volumeMappings, volumeAllocationUnitSize);
                }
                else
                {
                    translator = new LogicalToPhysicalTranslatorSimple(disks, volumeMappings, volumeAllocationUnitSize);
                }
            }

            return translator;
        }
    }
}
