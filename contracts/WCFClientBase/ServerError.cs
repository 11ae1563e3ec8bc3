using System;

namespace WCFClientBase
{
    /// <summary>
    /// An exception as it is sent to a client over WCF: its message.
    /// </summary>
    public class ServerError
    {
        public ServerError(Exception exception)
        {
            Message = exception?.Message;
        }

        public string Message { get; set; }
    }
}
