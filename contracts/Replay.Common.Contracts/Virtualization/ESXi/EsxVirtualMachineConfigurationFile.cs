namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A .vmx or .nvram file of a protected VMware machine.
    /// </summary>
    public class EsxVirtualMachineConfigurationFile : VirtualMachineConfigurationFile
    {
        public EsxConfigurationFileType FileType { get; set; }
    }
}
