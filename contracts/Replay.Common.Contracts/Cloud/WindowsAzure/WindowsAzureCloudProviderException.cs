/*
 * A cloud provider failure on Azure, built only with a message and the exception that caused it.
 */
using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureCloudProviderException : CloudProviderException
    {
        public WindowsAzureCloudProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
