// Stands in for JSIStudios.SimpleRESTServices (the REST layer under openstack.net), which no
// registry serves. The in-memory stand-in of openstack.net needs no transport.
namespace JSIStudios.SimpleRESTServices.Client.Json
{
    public class JsonRestServices
    {
    }
}
