using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// One EC2 instance: its state, tags and attached EBS volumes as last refreshed.
    /// </summary>
    public interface IEC2Instance
    {
        string InstanceId { get; }

        IEC2Server Server { get; }

        VirtualMachineStatus Status { get; }

        IDictionary<string, string> Tags { get; }

        Collection<IEC2Volume> Volumes { get; }

        /// <summary>Attaches on the root device or the next free data device and waits until attached.</summary>
        void AttachVolume(IEC2Volume volume, bool isRoot = false);

        /// <summary>Throws InvalidOperationException when the volume is not attached here.</summary>
        void DetachVolume(string volumeId);

        /// <summary>True when the tag is new, false when its value was replaced.</summary>
        bool AddTag(string tagName, string tagValue);

        /// <summary>Empty when there is no such tag.</summary>
        string FindTag(string tagName);

        /// <summary>Reads state, volumes and tags again from EC2.</summary>
        void Refresh();
    }
}
