// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
using System;

namespace net.openstack.Core.Exceptions
{
    public class UserAuthenticationException : Exception
    {
        public UserAuthenticationException(string message)
            : base(message)
        {
        }
    }
}
