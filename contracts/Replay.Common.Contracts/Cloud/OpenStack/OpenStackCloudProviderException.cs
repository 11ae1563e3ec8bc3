/*
 * The failure the OpenStack provider throws; the underlying error is kept as the inner exception.
 */
using System;

namespace Replay.Common.Contracts.Cloud.OpenStack
{
    public class OpenStackCloudProviderException : CloudProviderException
    {
        public OpenStackCloudProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
