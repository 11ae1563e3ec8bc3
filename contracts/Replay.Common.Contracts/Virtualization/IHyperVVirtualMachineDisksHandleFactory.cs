/*
 * Makes one IVirtualMachineDisksHandle covering the given disk file paths.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    public interface IHyperVVirtualMachineDisksHandleFactory
    {
        IVirtualMachineDisksHandle Create(IEnumerable<string> disksPaths);
    }
}
