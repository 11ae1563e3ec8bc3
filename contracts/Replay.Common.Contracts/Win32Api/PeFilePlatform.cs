namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The platform a portable executable (.sys, .dll, .exe) is built for. IntelAmd is another
    /// name of X64 (AMD64 / Intel 64), listed first so that the value's name stays "X64".
    /// </summary>
    public enum PeFilePlatform
    {
        Unknown,
        AnyCpu,
        X86,
        IntelAmd,
        X64 = IntelAmd,
        Ia64
    }
}
