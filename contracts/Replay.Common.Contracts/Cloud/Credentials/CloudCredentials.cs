namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// A storage account's name (or access key id) and its secret key.
    /// </summary>
    public abstract class CloudCredentials
    {
        public string AccountName { get; set; }

        public string AccountKey { get; set; }
    }
}
