using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// A management request failed; the message is the service's error message.
    /// </summary>
    public class WindowsAzureRequestExecutionFailedException : Exception
    {
        public WindowsAzureRequestExecutionFailedException(string message)
            : base(message)
        {
        }

        public WindowsAzureRequestExecutionFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
