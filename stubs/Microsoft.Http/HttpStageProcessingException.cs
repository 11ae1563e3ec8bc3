// Stands in for HttpStageProcessingException of Microsoft.Http (the WCF REST Starter Kit), which no
// registry serves: a request that got no answer.
using System;

namespace Microsoft.Http
{
    public class HttpStageProcessingException : Exception
    {
        public HttpStageProcessingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
