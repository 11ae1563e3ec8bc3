namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD object type numbers (BcdStore.CreateObject Type).
    /// </summary>
    public enum BcdObjectType : uint
    {
    }
}
