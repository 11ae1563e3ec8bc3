namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// How a machine is created on export: from its kept configuration files or from a spec.
    /// </summary>
    public class EsxVirtualMachineCreationDetails
    {
        public bool UseVirtualMachineConfigurationFiles { get; set; }

        public bool GenerateNewMacAddressAndUuid { get; set; }

        public bool RemoveRapidRecoveryKeys { get; set; }
    }
}
