using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// An exception as it is sent to a client: its type and message. Made from null, it is empty.
    /// </summary>
    [DataContract]
    public class ServerError
    {
        public ServerError(Exception exception)
        {
            if (exception != null)
            {
                ExceptionType = exception.GetType().FullName;
                Message = exception.Message;
            }
        }

        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
