namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Family of a protected machine's operating system, Windows releases in release order.
    /// Unknown: a release not told apart; Undefined: no Windows NT system at all.
    /// </summary>
    public enum OperatingSystemFamily
    {
        Unknown,
        Undefined,
        Windows2000,
        WindowsXP,
        WindowsServer2003,
        WindowsVista,
        Windows7,
        Windows8,
        Windows8_1,
        Windows10
    }
}
