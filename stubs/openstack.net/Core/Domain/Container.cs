// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
namespace net.openstack.Core.Domain
{
    public class Container
    {
        public string Name { get; set; }

        public long Count { get; set; }

        public long Bytes { get; set; }
    }
}
