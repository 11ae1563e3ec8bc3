// Stands in for Microsoft.Azure.Common (Hyak.Common, the runtime of the classic Azure Service
// Management SDK), which no registry serves.
using System;

namespace Hyak.Common
{
    /// <summary>
    /// The service answered with an error: its code (e.g. "ResourceNotFound") and message.
    /// </summary>
    public class CloudException : Exception
    {
        public CloudException(string message)
            : base(message)
        {
        }

        public CloudError Error { get; set; }

        internal static CloudException Create(string code, string message)
        {
            return new CloudException(code + ": " + message) { Error = new CloudError { Code = code, Message = message } };
        }
    }
}
