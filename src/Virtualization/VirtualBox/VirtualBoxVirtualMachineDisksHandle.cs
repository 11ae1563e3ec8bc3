/*
 * Disk handle for VirtualBox machines that reuses the Hyper-V handle, passing the disks and the
 * dispose callback to the base constructor.
 */
using System;
using System.Collections.Generic;

using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
    public class VirtualBoxVirtualMachineDisksHandle : HyperVVirtualMachineDisksHandle
    {
        public VirtualBoxVirtualMachineDisksHandle(IDictionary<string, IVirtualDisk> virtualDisks, Action<IVirtualMachineDisksHandle> disposeCallback) : base(virtualDisks, disposeCallback)
        {
            VirtualDisks = virtualDisks;
        }

        /// <summary>
        /// Declared with new, this property hides the base one; code holding the base type reads
        /// the base property instead.
        /// </summary>
        public new IDictionary<string, IVirtualDisk> VirtualDisks { get; }
    }
}
