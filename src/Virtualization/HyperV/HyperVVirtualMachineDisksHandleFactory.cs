/*
 * Implements the Hyper-V virtual machine disks handle factory, whose Create throws
 * NotSupportedException for any disk paths and never returns a handle.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVVirtualMachineDisksHandleFactory : IHyperVVirtualMachineDisksHandleFactory
    {
        public IVirtualMachineDisksHandle Create(IEnumerable<string> disksPaths)
        {
            throw new System.NotSupportedException();
        }
    }
}
