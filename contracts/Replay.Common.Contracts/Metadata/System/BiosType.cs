namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The firmware a machine boots with: legacy BIOS or UEFI.
    /// </summary>
    public enum BiosType
    {
        Bios,
        Uefi
    }
}
