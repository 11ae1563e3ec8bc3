// Stands in for HttpMethod of Microsoft.Http (the WCF REST Starter Kit), which no registry serves.
namespace Microsoft.Http
{
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD,
        OPTIONS
    }
}
