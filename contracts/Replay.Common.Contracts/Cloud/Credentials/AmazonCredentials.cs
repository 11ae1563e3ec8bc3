namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// An AWS access key id (AccountName) and secret key (AccountKey).
    /// </summary>
    public class AmazonCredentials : CloudCredentials
    {
        /// <summary>
        /// An S3-compatible endpoint URL to use instead of AWS (path-style requests); empty for AWS.
        /// </summary>
        public string ServiceEndpoint { get; set; }
    }
}
