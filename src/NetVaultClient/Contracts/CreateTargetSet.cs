/*
 * Holds the settings for a new target set, covering which devices may be used, which media to pick
 * and how that media is handled.
 */
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class CreateTargetSet
    {
        /// <summary>
        /// Defaults are an empty device list with AnyDevice on, any media not in a group, media
        /// never reused, and auto-labelling on. Every other flag starts false, every number starts
        /// at zero and every string starts null.
        /// </summary>
        public CreateTargetSet()
        {
            TargetDeviceIds = Enumerable.Empty<string>();
            AnyDevice = true;
            MediaTargetType = TargetMediaBy.AnyMediaNotInGroup;
            ReuseMedia = ReuseMedia.Never;
            AutoLabelMedia = true;
        }

        public bool AnyDevice { get; set; }

        public bool AutoLabelMedia { get; set; }

        public bool FirstJobOnMedia { get; set; }

        public string GroupLabel { get; set; }

        public bool LocalDrivesOnly { get; set; }

        public bool MediaRequestTimeoutEnable { get; set; }

        public TargetMediaBy MediaTargetType { get; set; }

        public long MediaTimeoutTimeMinutes { get; set; }

        public string MediaLabel { get; set; }

        public string SetName { get; set; }

        public IEnumerable<string> TargetDeviceIds { get; set; }

        public long MinimumSpaceBeforeBackup { get; set; }

        public bool MinimumSpaceRequired { get; set; }

        public ReuseMedia ReuseMedia { get; set; }

        public bool WriteProtectMedia { get; set; }
    }
}
