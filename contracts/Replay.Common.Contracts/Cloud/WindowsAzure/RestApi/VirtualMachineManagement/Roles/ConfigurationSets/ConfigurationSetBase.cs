namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    /// <summary>
    /// A role's configuration set; ConfigurationType is the service's name of its kind.
    /// </summary>
    public abstract class ConfigurationSetBase
    {
        public abstract string ConfigurationType { get; }
    }
}
