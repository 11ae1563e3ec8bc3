// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class VMImageInput
    {
    }
}
