namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// A Google Cloud service account: its e-mail, its key as a PKCS#12 file and the file's
    /// password, and the project whose buckets are used.
    /// </summary>
    public class GoogleCredentials : CloudCredentials
    {
        public string ProjectId { get; set; }

        public string ServiceAccountEmail { get; set; }

        public string CertificateFilePath { get; set; }

        public string PrivateKey { get; set; }

        /// <summary>
        /// The root URL of a Google Cloud Storage compatible service, which also issues the tokens
        /// ("{root}token"); empty for Google's.
        /// </summary>
        public string ServiceEndpoint { get; set; }
    }
}
