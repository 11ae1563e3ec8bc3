using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// A page-blob operation failed; the message names the blob and the service's error details.
    /// </summary>
    public class WindowsAzureStorageException : Exception
    {
        public WindowsAzureStorageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
