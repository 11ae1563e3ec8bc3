/*
 * Every lookup except GetHyperVVersion and GetPhysicalCoresCount takes the open
 * IHyperVWmiConnection to query through, so the caller owns that connection and its Version.
 */
using System.Management;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Host-side Hyper-V queries shared by the WMI virtual machine classes.
    /// </summary>
    public interface IHyperVHelper
    {
        ManagementObject FindExistingVirtualMachine(IHyperVWmiConnection hyperVWmiConnection, string location);

        /// <summary>
        /// Matches the BiosSerialNumber a HyperVVirtualMachineRequest may carry to attach instead
        /// of locating by folder.
        /// </summary>
        ManagementObject FindExistingVirtualMachineByBiosSerialNumber(IHyperVWmiConnection hyperVWmiConnection, string biosSerialNumber);

        HyperVVersion GetHyperVVersion();

        int GetPhysicalCoresCount();

        void AttachAdapterToNetwork(IHyperVWmiConnection hyperVWmiConnection, string networkName, ManagementObject syntheticAdapter, ManagementObject virtualSystemSettingData);

        ManagementObject GetVirtualSwitch(IHyperVWmiConnection hyperVWmiConnection, string virtualSwitchName);
    }
}
