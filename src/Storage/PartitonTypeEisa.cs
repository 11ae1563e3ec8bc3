namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// MBR type bytes of the OEM partitions collected as EISA volumes: the EISA configuration code
    /// that vendors give their utility partitions, and the hibernation partition code.
    /// </summary>
    public enum PartitonTypeEisa : byte
    {
        EisaSystem = 0x12,
        EisaOika = 0x84
    }
}
