namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The firmware a machine boots with: legacy BIOS or UEFI (also spelled UEFI).
    /// </summary>
    public enum BiosType
    {
        Bios,
        Uefi,
        UEFI = Uefi
    }
}
