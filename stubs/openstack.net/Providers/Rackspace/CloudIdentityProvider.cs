// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
// Authenticate accepts an identity that names a user and gives a password or an API key.
using System;
using net.openstack.Core.Domain;
using net.openstack.Core.Exceptions;

namespace net.openstack.Providers.Rackspace
{
    public class CloudIdentityProvider
    {
        public CloudIdentityProvider(CloudIdentity defaultIdentity, Uri urlBase)
        {
            DefaultIdentity = defaultIdentity;
        }

        public CloudIdentity DefaultIdentity { get; private set; }

        public TimeSpan ServerTimeout { get; set; }

        public TimeSpan StreamingTimeout { get; set; }

        public void Authenticate(CloudIdentity identity)
        {
            if (identity == null || string.IsNullOrEmpty(identity.Username)
                || (string.IsNullOrEmpty(identity.Password) && string.IsNullOrEmpty(identity.APIKey)))
            {
                throw new UserAuthenticationException("Unable to authenticate user and retrieve authorized service endpoints.");
            }
        }
    }
}
