/*
 * A Windows provisioning set of a role; it carries only its kind name and no settings.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class WindowsProvisioningConfigurationSet : ConfigurationSetBase
    {
        public override string ConfigurationType => "WindowsProvisioningConfiguration";
    }
}
