namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Processor architecture of a protected machine.
    /// </summary>
    public enum ProcessorArchitecture
    {
        x86,
        I386 = x86,
        x64
    }
}
