// Stands in for HttpResponseMessage of Microsoft.Http (the WCF REST Starter Kit), which no registry
// serves.
using System;
using System.Net;

namespace Microsoft.Http
{
    public class HttpResponseMessage : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; }

        public HttpContent Content { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }
}
