namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A configuration file of a protected virtual machine, kept to recreate it on export.
    /// </summary>
    public class VirtualMachineConfigurationFile
    {
        public byte[] Data { get; set; }
    }
}
