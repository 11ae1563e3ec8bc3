namespace Replay.Common.Contracts.Cloud.Metadata
{
    /// <summary>
    /// What a provider tells about its storage account; providers with more to tell subclass it.
    /// </summary>
    public class AccountMetadata
    {
    }
}
