/*
 * Declares one factory method for each kind of target host. Each method builds the concrete
 * VirtualMachineLocation from that host's connection details and the machine's name. The targets
 * are VMware Workstation folders, ESX or vCenter inventory ids, EC2 settings, Hyper-V, and
 * VirtualBox on the local machine, on remote Windows and on remote Linux.
 */
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Makes the location of a virtual machine target from its connection details.
    /// </summary>
    public interface IVirtualMachineLocationFactory
    {
        VirtualMachineLocation FromWorkstationPath(string path, string name);

        /// <summary>
        /// Same as the Workstation overload above, but it also names the VMware version to target.
        /// </summary>
        VirtualMachineLocation FromWorkstationPath(string path, string name, VmwareVersion vmwareVersion);

        VirtualMachineLocation FromEsxLocation(string vcenter, int port, string userName, string password, string datastoreId,
            string resourcePoolId, string computeResourceId, string datacenterId, string name);

        VirtualMachineLocation FromEC2Location(string accessId, string vpcId, bool copyUserData, bool terminationProtection,
            bool terminateOnShutdown, bool enableCloudwatch, string name);

        VirtualMachineLocation FromHyperVLocation(string path, string name, string hyperVServerAddress, uint port, string userName,
            string password, HyperVExtendedParameters extendedParameters);

        VirtualMachineLocation FromVirtualBoxLocation(string path, string name, string uuid, string userName, string password);

        VirtualMachineLocation FromVirtualBoxRemoteWindowsVirtualMachineLocation(string path, string name, string shareUserName,
            string sharePassword, string uuid, string accountUserName, string accountPassword);

        /// <summary>
        /// The arguments are ordered differently from the
        /// VirtualBoxRemoteLinuxVirtualMachineLocation constructor. Here uuid comes after port and
        /// timeout; the constructor takes it before them, so pass them by name when forwarding.
        /// </summary>
        VirtualMachineLocation FromVirtualBoxRemoteLinuxVirtualMachineLocation(string path, string name, string host, string userName,
            string password, uint port, uint timeout, string uuid);
    }
}
