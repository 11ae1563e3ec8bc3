/*
 * The failure the Amazon provider throws; the underlying error is kept as the inner exception.
 */
using System;

namespace Replay.Common.Contracts.Cloud.Amazon
{
    public class AmazonCloudProviderException : CloudProviderException
    {
        public AmazonCloudProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
