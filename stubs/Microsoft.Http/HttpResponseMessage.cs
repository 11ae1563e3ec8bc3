// Stands in for HttpResponseMessage of Microsoft.Http (the WCF REST Starter Kit), which no registry serves.
using System.Net;

namespace Microsoft.Http
{
    public class HttpResponseMessage
    {
        public HttpStatusCode StatusCode { get; set; }
    }
}
