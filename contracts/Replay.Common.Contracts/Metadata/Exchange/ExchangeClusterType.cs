namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// How an Exchange server is clustered. 1 and 2 are the msExchClusterStorageType values
    /// (CCR, SCC); a member of a database availability group is spelled
    /// DatabaseAvailabilityGroupMember or DAG.
    /// </summary>
    public enum ExchangeClusterType
    {
        None = 0,
        MailStoreDatabase = 1,
        MailStoreController = 2,
        DatabaseAvailabilityGroupMember = 3,
        DAG = DatabaseAvailabilityGroupMember
    }
}
