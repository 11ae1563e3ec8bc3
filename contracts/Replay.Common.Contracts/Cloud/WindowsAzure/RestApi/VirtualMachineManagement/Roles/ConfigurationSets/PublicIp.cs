/*
 * A public address attached to a role, with its idle timeout in minutes.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class PublicIp
    {
        public string Name { get; set; }

        public int IdleTimeoutInMinutes { get; set; }
    }
}
