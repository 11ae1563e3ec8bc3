namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Family of a protected machine's operating system. The Windows families stand in release
    /// order, so an older family compares lower. Unknown: a release not told apart; Undefined: no
    /// Windows NT system at all. Older code names some families another way (Windows2008,
    /// MicrosoftWindowsServer2012, ...): those names are aliases of the same family. Windows10_v2,
    /// another Windows 10 family, is listed after the others; Linux is any Linux distribution.
    /// </summary>
    public enum OperatingSystemFamily
    {
        Unknown,
        Undefined,
        MicrosoftWindows31,
        MicrosoftWindows95,
        MicrosoftWindows95Plus,
        MicrosoftWindowsNT,
        MicrosoftWindows98,
        MicrosoftWindowsMe,
        Windows2000,
        MicrosoftWindows2000 = Windows2000,
        WindowsXP,
        MicrosoftWindowsXp = WindowsXP,
        WindowsServer2003,
        MicrosoftWindowsServer2003 = WindowsServer2003,
        WindowsXPx64,
        WindowsVista,
        WindowsServer2008,
        Windows2008 = WindowsServer2008,
        MicrosoftWindows2008 = WindowsServer2008,
        Windows7,
        MicrosoftWindows7 = Windows7,
        WindowsServer2008R2,
        Windows2008R2 = WindowsServer2008R2,
        Windows8,
        WindowsServer2012,
        MicrosoftWindowsServer2012 = WindowsServer2012,
        Windows8_1,
        WindowsServer2012R2,
        Windows10,
        WindowsServer2016,
        WindowsServer2016_Core,
        WindowsHyperV2016,
        WindowsServer2019,
        WindowsServer2019_Core,
        WindowsHyperV2019,
        WindowsServer2022,
        Windows10_v2,
        Linux
    }
}
