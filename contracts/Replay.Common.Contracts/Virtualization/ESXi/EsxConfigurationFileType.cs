namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// The kind of a kept VMware configuration file.
    /// </summary>
    public enum EsxConfigurationFileType
    {
        Vmx,
        Nvram
    }
}
