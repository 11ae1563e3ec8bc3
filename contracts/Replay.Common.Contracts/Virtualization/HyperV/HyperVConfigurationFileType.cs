namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Kind of a Hyper-V configuration file: the machine's definition (.xml before 2016, .vmcx
    /// since) or another file exported with it.
    /// </summary>
    public enum HyperVConfigurationFileType
    {
        Other,
        Xml,
        Vmcx
    }
}
