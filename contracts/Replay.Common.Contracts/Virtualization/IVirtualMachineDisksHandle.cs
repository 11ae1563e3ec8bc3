using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The opened disks of a virtual machine; disposing closes them.
    /// </summary>
    public interface IVirtualMachineDisksHandle : IDisposable
    {
        IVirtualDisk GetDisk(string name);

        void ReplaceDisk(string name, IVirtualDisk newDisk);
    }
}
