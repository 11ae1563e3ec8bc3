namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Kind of an Exchange mail store (database): public folders or mailboxes. The code spells
    /// them Public/Private and PublicFolders/Information; the latter are aliases.
    /// </summary>
    public enum MailStoreType
    {
        Unknown = 0,
        Public = 1,
        PublicFolders = Public,
        Private = 2,
        Information = Private
    }
}
