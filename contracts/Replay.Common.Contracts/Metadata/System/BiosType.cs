namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The firmware a machine boots with.
    /// </summary>
    public enum BiosType
    {
        Bios,
        Uefi
    }
}
