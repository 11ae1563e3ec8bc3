/*
 * Thrown when a requested management resource does not exist; carries only a message.
 */
using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    public class WindowsAzureResourceNotFoundException : Exception
    {
        public WindowsAzureResourceNotFoundException(string message)
            : base(message)
        {
        }
    }
}
