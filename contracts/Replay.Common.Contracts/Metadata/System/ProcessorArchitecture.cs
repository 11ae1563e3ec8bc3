namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Processor architecture of a protected machine.
    /// </summary>
    public enum ProcessorArchitecture
    {
        x86,
        x64,

        // Other spellings of the same two.
        X86 = x86,
        x32 = x86,
        X64 = x64
    }
}
