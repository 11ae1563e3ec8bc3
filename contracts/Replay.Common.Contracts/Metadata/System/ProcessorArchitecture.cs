namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Processor architecture of a protected machine (X64: the spelling of the EC2 export target).
    /// </summary>
    public enum ProcessorArchitecture
    {
        x86,
        I386 = x86,
        X86 = x86,
        x32 = x86,
        x64,
        X64 = x64
    }
}
