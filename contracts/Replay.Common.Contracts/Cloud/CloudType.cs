namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// The cloud a protected machine runs in; Unknown when none was recognised.
    /// </summary>
    public enum CloudType
    {
        Unknown,
        AmazonEC2,
        MicrosoftAzure
    }
}
