// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
namespace net.openstack.Core.Domain
{
    public class CloudIdentity
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string APIKey { get; set; }

        public string TenantId { get; set; }
    }
}
