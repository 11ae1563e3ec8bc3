/*
 * The failure the Google provider throws; the underlying error is kept as the inner exception.
 */
using System;

namespace Replay.Common.Contracts.Cloud.Google
{
    public class GoogleCloudProviderException : CloudProviderException
    {
        public GoogleCloudProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
