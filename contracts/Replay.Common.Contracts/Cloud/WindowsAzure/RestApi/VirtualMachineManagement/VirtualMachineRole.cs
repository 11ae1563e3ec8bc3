using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement
{
    /// <summary>
    /// A virtual machine to add to a deployment (one configuration).
    /// </summary>
    public class VirtualMachineRole
    {
        public IList<VirtualMachineRoleConfiguration> VirtualMachinesConfigurations { get; set; }
    }
}
