/*
 * Holds one parsed location: its name and the virtual machine role sizes found under it.
 */
using System.Collections.Generic;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public class WindowsAzureResourceLocationInfo
    {
        public string Name { get; set; }
        public IEnumerable<string> VirtualMachinesRoleSizes { get; set; }
    }
}
