using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// A storage management call failed; the message carries the service's error message.
    /// </summary>
    public class WindowsAzureCloudException : Exception
    {
        public WindowsAzureCloudException(string message)
            : base(message)
        {
        }
    }
}
