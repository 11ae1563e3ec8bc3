using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// One EBS volume: its id, the device it is attached on (empty when detached), size in GiB and
    /// tags.
    /// </summary>
    public interface IEC2Volume
    {
        string VolumeId { get; }

        string Device { get; set; }

        IDictionary<string, string> Tags { get; }

        int TotalSizeInGB { get; }

        /// <summary>True when the tag is new, false when its value was replaced.</summary>
        bool AddTag(string tagName, string tagValue);

        /// <summary>Empty when there is no such tag.</summary>
        string FindTag(string tagName);
    }
}
