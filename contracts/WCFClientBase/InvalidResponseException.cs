using System;

namespace WCFClientBase
{
    /// <summary>
    /// The service's answer could not be read as an answer to the call (e.g. nothing listens).
    /// </summary>
    [Serializable]
    public class InvalidResponseException : Exception
    {
        public InvalidResponseException(string message)
            : base(message)
        {
        }
    }
}
