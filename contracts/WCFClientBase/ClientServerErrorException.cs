using System;

namespace WCFClientBase
{
    /// <summary>
    /// The service answered a call with an error; the service's own exception is the inner
    /// exception.
    /// </summary>
    [Serializable]
    public class ClientServerErrorException : Exception
    {
        public ClientServerErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
