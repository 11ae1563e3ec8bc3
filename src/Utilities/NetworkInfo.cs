namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    /// <summary>
    ///  Information about the specific agent for vcloud
    /// </summary>
    public class NetworkInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkInfo"/> class. 
        ///     Information about the specific agent for vcloud
        /// </summary>
        /// <param name="hostUri">
        /// Host Uri 
        /// </param>
        /// <param name="fullyQualifiedDomainName">
        /// The fully qualified domain name 
        /// </param>
        /// <param name="hostName">
        /// Host Name 
        /// </param>
        /// <param name="ips">
        /// IP addresses 
        /// </param>
        public NetworkInfo(Uri hostUri, string fullyQualifiedDomainName, string hostName, IPAddress[] ips)
        {
            this.HostUri = hostUri;
            this.FullyQualifiedDomainName = fullyQualifiedDomainName;
            this.HostName = hostName;
            this.IpAddresses = ips;
        }

        /// <summary>
        /// Gets or sets host Uri
        /// </summary>
        public Uri HostUri { get; set; }

        /// <summary>
        /// Gets or sets host name
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets fully qualified domain name
        /// </summary>
        public string FullyQualifiedDomainName { get; set; }

        /// <summary>
        /// Gets IP addresses
        /// </summary>
        public ICollection<IPAddress> IpAddresses { get; private set; }

        /// <summary>
        /// Checks if the passed address is same as this instance.
        /// </summary>
        /// <param name="address">
        /// address to check
        /// </param>
        /// <returns>
        /// True if the address is refer to the host. False otherwise. 
        /// </returns>
        public bool IsSame(string address)
        {
            var hostAddress = this.HostUri == null ? null : this.HostUri.Host;

            // Checking host
            if (!Equals(hostAddress, address) && !Equals(this.FullyQualifiedDomainName, address)
                && !Equals(this.HostName, address))
            {
                // If passed address is an IP
                IPAddress ipAddress;
                // Only if no name matches is the address parsed as an IP and looked up in the
                // known addresses; a null or empty address list means no match.
                if (this.IpAddresses == null || !this.IpAddresses.Any() || !IPAddress.TryParse(address, out ipAddress)
                    || !this.IpAddresses.Contains(ipAddress))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if the current host instance is one of the specified addresses.
        /// </summary>
        /// <param name="address">
        /// The addresses to validate against.
        /// </param>
        /// <returns>
        /// True if at least one of the addresses refer to the host instance, false otherwise.
        /// </returns>
        public bool Any(params string[] address)
        {
            // Passing no addresses returns false.
            return address.Any(this.IsSame);
        }

        /// <summary>
        /// Checks if the current host instance is one of the specified addresses.
        /// </summary>
        /// <param name="address1">
        /// The first address to validate.
        /// </param>
        /// <param name="address2">
        /// The second address to validate.
        /// </param>
        /// <returns>
        /// True if both strings are not empty and equals, false otherwise.
        /// </returns>
        private static bool Equals(string address1, string address2)
        {
            // Without this check two blank values, such as an unset host name and an empty
            // address, would count as equal.
            if (string.IsNullOrWhiteSpace(address1) || string.IsNullOrWhiteSpace(address2))
            {
                return false;
            }

            return string.Equals(address1, address2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
