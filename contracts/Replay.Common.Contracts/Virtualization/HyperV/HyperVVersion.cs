namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The Hyper-V WMI generation a host is driven with. The code names the generations three
    /// ways: by number (Version1..4, V1, WmiV2) and by host release (Hyperv2008..2016); each
    /// release name is an alias of the generation it selects (2008 and 2008 R2 the v1 namespace,
    /// 2012/2012 R2 a v2 probe, 2016 and 2019 the v2 namespace, 2016 core and later v2 with
    /// checkpoint types).
    /// </summary>
    public enum HyperVVersion
    {
        DetectAutomatically = 0,
        Version1 = 1,
        V1 = Version1,
        Hyperv2008 = Version1,
        Version2 = 2,
        Hyperv2012 = Version2,
        Version3 = 3,
        WmiV2 = Version3,
        Hyperv2012R2 = Version3,
        Version4 = 4,
        Hyperv2016 = Version4,
        Unknown = 5
    }
}
