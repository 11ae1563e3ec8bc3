namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The platform a portable executable (.sys, .dll, .exe) is built for.
    /// </summary>
    public enum PeFilePlatform
    {
        Unknown,
        AnyCpu,
        X86,
        X64,
        Ia64
    }
}
