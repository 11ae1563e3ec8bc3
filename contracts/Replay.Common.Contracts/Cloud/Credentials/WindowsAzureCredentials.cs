namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// A storage account's name (AccountName) and access key (AccountKey), reached over Protocol
    /// ("http" or "https").
    /// </summary>
    public class WindowsAzureCredentials : CloudCredentials
    {
        public string Protocol { get; set; }

        /// <summary>
        /// A blob service endpoint URL to use instead of the account's public one (e.g. a local
        /// emulator, path-style: "http://127.0.0.1:10000/account"); empty for Azure.
        /// </summary>
        public string ServiceEndpoint { get; set; }
    }
}
