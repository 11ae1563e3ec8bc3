// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
using System;

namespace net.openstack.Core.Exceptions.Response
{
    /// <summary>
    /// The service answered 404 Not Found.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message)
            : base(message)
        {
        }
    }
}
