namespace Replay.Common.Contracts.Cloud.Credentials
{
    /// <summary>
    /// An OpenStack (Keystone) or Rackspace identity: a user with a password or an API key,
    /// the tenant, the identity service's address and the region whose object store is used.
    /// </summary>
    public class OpenStackCredentials : CloudCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string APIKey { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// The identity service's URL; null for Rackspace's.
        /// </summary>
        public string AuthUri { get; set; }

        public string DefaultRegion { get; set; }
    }
}
