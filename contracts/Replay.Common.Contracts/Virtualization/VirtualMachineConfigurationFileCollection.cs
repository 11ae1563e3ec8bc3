using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization
{
    public class VirtualMachineConfigurationFileCollection : Collection<VirtualMachineConfigurationFile>
    {
    }
}
