namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Family of a protected machine's operating system.
    /// </summary>
    public enum OperatingSystemFamily
    {
        Unknown,
        Windows10
    }
}
