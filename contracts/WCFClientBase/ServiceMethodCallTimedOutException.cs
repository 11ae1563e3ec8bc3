using System;

namespace WCFClientBase
{
    /// <summary>
    /// The service did not answer a call within the client's timeout.
    /// </summary>
    [Serializable]
    public class ServiceMethodCallTimedOutException : Exception
    {
        public ServiceMethodCallTimedOutException(string message)
            : base(message)
        {
        }
    }
}
