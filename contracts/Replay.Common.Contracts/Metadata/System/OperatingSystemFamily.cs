namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Family of a protected machine's operating system. The Windows families stand in release
    /// order, so an older family compares lower. Unknown: a release not told apart; Undefined: no
    /// Windows NT system at all. Windows10_v2, another Windows 10 family, is listed after the
    /// others to keep their numbers; Linux is any Linux distribution.
    /// </summary>
    public enum OperatingSystemFamily
    {
        Unknown,
        Undefined,
        Windows2000,
        WindowsXP,
        WindowsServer2003,
        WindowsXPx64,
        WindowsVista,
        WindowsServer2008,
        Windows7,
        WindowsServer2008R2,
        Windows8,
        WindowsServer2012,
        Windows8_1,
        WindowsServer2012R2,
        Windows10,
        WindowsServer2016,
        WindowsServer2019,
        WindowsServer2022,
        Windows10_v2,
        Linux
    }
}
