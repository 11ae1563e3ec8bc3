namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The WMI protocol generations under the name the version 2 machine compares a connection's
    /// Version with; each is the HyperVVersion of that number.
    /// </summary>
    public static class HyperVWmiProtocolVersion
    {
        public const HyperVVersion Version4 = HyperVVersion.Version4;
    }
}
