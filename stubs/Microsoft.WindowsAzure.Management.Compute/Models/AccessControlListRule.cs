// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class AccessControlListRule
    {
        public string Action { get; set; }

        public int? Order { get; set; }

        public string Description { get; set; }

        public string RemoteSubnet { get; set; }
    }
}
