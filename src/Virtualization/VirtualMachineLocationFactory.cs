/*
 * Builds virtual machine location objects for several hosting backends: VMware Workstation, VMware
 * ESX through vCenter, EC2, Hyper-V, local VirtualBox, and VirtualBox on remote Windows or Linux
 * hosts. Each method creates one concrete location type and returns it as the shared
 * VirtualMachineLocation base. Arguments are passed through without checks, and no state is kept
 * between calls.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization
{
    public class VirtualMachineLocationFactory : IVirtualMachineLocationFactory
    {
        /// <summary>
        /// The two-argument constructor decides which VMware version applies; the overload below
        /// passes an explicit version instead.
        /// </summary>
        public VirtualMachineLocation FromWorkstationPath(string path, string name)
        {
            return new VmwareWorkstationVirtualMachineLocation(path, name);
        }

        public VirtualMachineLocation FromWorkstationPath(string path, string name, VmwareVersion vmwareVersion)
        {
            return new VmwareWorkstationVirtualMachineLocation(path, name, vmwareVersion);
        }

        public VirtualMachineLocation FromEsxLocation(
            string vcenter, 
            int port, 
            string userName, 
            string password,
            string datastoreId,
            string resourcePoolId,
            string computeResourceId,
            string datacenterId,
            string name
            )
        {
            // All nine arguments are forwarded positionally in the order the method receives them,
            // so swapping any two parameters of the same type would compile but put the values in
            // the wrong fields.
            return new VmwareEsxVirtualMachineLocation(
                vcenter, 
                port,
                userName, 
                password, 
                datastoreId, 
                resourcePoolId,
                computeResourceId,
                datacenterId,
                name);
        }

        public VirtualMachineLocation FromEC2Location(
            string accessId,
            string vpcId,
            bool copyUserData,
            bool terminationProtection,
            bool terminateOnShutdown,
            bool enableCloudwatch,
            string name)
        {
            return new EC2VirtualMachineLocation(
                accessId,
                vpcId,
                copyUserData,
                terminationProtection,
                terminateOnShutdown,
                enableCloudwatch,
                name);
        }

        public VirtualMachineLocation FromHyperVLocation(
            string path, 
            string name, 
            string hyperVServerAddress, 
            uint port, 
            string userName, 
            string password,
            HyperVExtendedParameters extendedParameters)
        {
            // Only the path, name and server address go to the constructor; port, credentials and
            // extended parameters are set by the initializer afterwards, so the constructor cannot
            // use them.
            return new HyperVVirtualMachineLocation(path, name, hyperVServerAddress) { Port = port, UserName = userName, Password = password, ExtendedParameters = extendedParameters };
        }

        public VirtualMachineLocation FromVirtualBoxLocation(string path, string name, string uuid,
            string userName, string password)
        {
            return new VirtualBoxVirtualMachineLocation(path, name, uuid) { UserName = userName, Password = password };
        }

        public VirtualMachineLocation FromVirtualBoxRemoteWindowsVirtualMachineLocation(
            string path, 
            string name, 
            string shareUserName,
            string sharePassword, 
            string uuid, 
            string accountUserName, 
            string accountPassword)
        {
            // The share credentials go to the constructor, while the account credentials become
            // the UserName and Password properties; keep the two pairs apart.
            return new VirtualBoxRemoteWindowsVirtualMachineLocation(path, name, shareUserName, sharePassword, uuid) { UserName = accountUserName, Password = accountPassword };
        }

        public VirtualMachineLocation FromVirtualBoxRemoteLinuxVirtualMachineLocation(
            string path,
            string name,
            string host,
            string userName,
            string password,
            uint port,
            uint timeout,
            string uuid)
        {
            // The constructor takes uuid before port and timeout, unlike this method's parameter
            // order, so keep this mapping when changing either signature.
            return new VirtualBoxRemoteLinuxVirtualMachineLocation(path, name, host, userName, password, uuid, port, timeout);
        }
    }

}
