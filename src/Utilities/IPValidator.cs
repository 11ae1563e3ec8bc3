namespace Replay.Common.Implementation.Utilities
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net;

    using Replay.Common.Contracts.Utilities.Validation;

    /// <summary>
    /// This class validates given IP address range.
    /// </summary>
    public class IPValidator
    {
        /// <summary>
        /// Parsed forms of the string list below; built once per instance in the constructor.
        /// </summary>
        private List<IpAddressBlock> invalidIPAddressRanges = new List<IpAddressBlock>();

        private List<string> invalidIPAddressesAsStringList = new List<string>
        {
            "127.0.0.0/8",
            "192.0.0.0/29",
            "192.0.0.170/32",
            "192.0.0.171/32",
            "192.0.2.0/24",
            "192.31.196.0/24",
            "192.52.193.0/24",
            "192.88.99.0/24",
            "192.88.99.0/32",
            "192.175.48.0/24",
            "198.18.0.0/15",
            "198.51.100.0/24",
            "203.0.113.0/24",
            "223.255.255.0/24",
            "224.0.0.0/8",
            "225.0.0.0/8",
            "226.0.0.0/8",
            "227.0.0.0/8",
            "228.0.0.0/8",
            "229.0.0.0/8",
            "230.0.0.0/8",
            "231.0.0.0/8",
            "232.0.0.0/8",
            "233.0.0.0/8",
            "238.0.0.0/8",
            "235.0.0.0/8",
            "236.0.0.0/8",
            "237.0.0.0/8",
            "238.0.0.0/8",
            "239.0.0.0/8",
            "240.0.0.0/8",
            "241.0.0.0/8",
            "242.0.0.0/8",
            "243.0.0.0/8",
            "244.0.0.0/8",
            "245.0.0.0/8",
            "246.0.0.0/8",
            "247.0.0.0/8",
            "248.0.0.0/8",
            "249.0.0.0/8",
            "250.0.0.0/8",
            "251.0.0.0/8",
            "252.0.0.0/8",
            "253.0.0.0/8",
            "254.0.0.0/8",
            "234.0.0.0/8",
            "255.255.255.255/32",
            "1.0.0.0/8",
            "2.0.0.0/8",
            "5.0.0.0/8",
            "14.0.0.0/8",
            "23.0.0.0/8",
            "27.0.0.0/8",
            "31.0.0.0/8",
            "37.0.0.0/8",
            "39.0.0.0/8",
            "41.0.0.0/8",
            "42.0.0.0/8",
            "58.0.0.0/8",
            "59.0.0.0/8",
            "60.0.0.0/8",
            "100.64.0.0/10",
            "65.0.0.0/8",
            "66.0.0.0/7",
            "68.0.0.0/6",
            "72.0.0.0/5",
            "80.0.0.0/4",
            "96.0.0.0/4",
            "112.0.0.0/5",
            "120.0.0.0/6",
            "124.0.0.0/7",
            "126.0.0.0/8",
            "128.0.0.0/16",
            "128.66.0.0/8",
            "169.254.0.0/16",
            "191.255.0.0/16",
            "192.0.1.0/24",
            "197.0.0.0/8",
            "201.0.0.0/8"
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="IPValidator"/> class.
        /// </summary>
        public IPValidator()
        {
            // Every entry is parsed up front, so a malformed entry would make the constructor
            // throw.
            foreach (var cidr in invalidIPAddressesAsStringList)
            {
                invalidIPAddressRanges.Add(new IpAddressBlock(cidr));
            }
        }

        /// <summary>
        /// Gets the IP ranges.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design", 
            "CA1002:DoNotExposeGenericLists", 
            Justification = "Returng list of IP Address range")]
        public List<string> IpAddressRange
        {
            get
            {
                // The live list is returned, so changes by callers are not reflected in the parsed
                // ranges used by IsReserved.
                return this.invalidIPAddressesAsStringList;
            }
        }

       /// <summary>
       /// Determines whether this IP is reserved.
       /// </summary>
       /// <param name="ip">
       /// The IP.
       /// </param>
       /// <returns>
       /// True if the argument represents a reserved IP address.
       /// </returns>
        public bool IsReserved(string ip)
        {
            uint ipnumber = IpAddressBlock.ConvertIpToNumber(ip);
            // A block spans from its network address (first usable - 1) to its broadcast address
            // (last usable + 1); a /32 entry is the single address.
            return this.invalidIPAddressRanges.AsParallel().Any(w => w.CidrPrefixLength == 32 ? ipnumber == w.FirstUsableIpNumber : (ipnumber >= w.FirstUsableIpNumber - 1) && !(ipnumber > w.LastUsableIpNumber + 1));
        }

        /// <summary>
        /// Checks, whether the argument is a valid non-routable IP or not.
        /// </summary>
        /// <param name="ip">IP to check.</param>
        /// <returns>True in case the argument represents a valid non-routable IP address, false otherwise.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        public bool IsValidNonRoutableIpAddress(string ip)
        {
            try
            {
                string validatedAddress = IpAddressBlock.ValidateNonRoutableAddress(ip);
                // A successful validation always returns a non-empty string, so this is true
                // whenever no exception is thrown.
                return !string.IsNullOrEmpty(validatedAddress);
            }
            catch (IpAddressFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether [is valid routable IP address] [the specified IP].
        /// </summary>
        /// <param name="ip">The IP.</param>
        /// <returns>
        /// True if it is a valid routable IP address.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        public bool IsValidRoutableIpAddress(string ip)
        {
            try
            {
                string validatedAddress = IpAddressBlock.ValidateRoutableAddress(ip);
                return !string.IsNullOrEmpty(validatedAddress);
            }
            catch (IpAddressFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the network address.
        /// </summary>
        /// <param name="ipAddress">
        /// The IP address.
        /// </param>
        /// <param name="subnetMask">
        /// The subnet mask.
        /// </param>
        /// <returns>
        /// Newly created IP Address that represents Network Address.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        [SuppressMessage(
            "Microsoft.StyleCop.CSharp.NamingRules", 
            "SA1305:FieldNamesMustNotUseHungarianNotation", 
            Justification = "Nothing Hungarian here")]
        public IPAddress GetNetworkAddress(IPAddress ipAddress, IPAddress subnetMask)
        {
            return this.GetIpAddressesBinaryAnd(ipAddress, subnetMask);
        }

        /// <summary>
        /// Gets the wild mask.
        /// </summary>
        /// <param name="subnetMask">
        /// The subnet mask.
        /// </param>
        /// <returns>
        /// Newly created IP Address that represents wild mask.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        public IPAddress GetWildMask(IPAddress subnetMask)
        {
            return this.GetIpAddressesInversion(subnetMask);
        }

        /// <summary>
        /// Checks, whether IP address and subnetmask is valid.
        /// </summary>
        /// <param name="ipAddress">
        /// The ip address.
        /// </param>
        /// <param name="subnetMask">
        /// The subnet mask.
        /// </param>
        /// <returns>
        /// True if it is a valid IP address and subnetmask pair.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        [SuppressMessage(
            "Microsoft.StyleCop.CSharp.NamingRules", 
            "SA1305:FieldNamesMustNotUseHungarianNotation", 
            Justification = "Nothing Hungarian here")]
        public bool IsValidIpAddressSubnetMaskPair(IPAddress ipAddress, IPAddress subnetMask)
        {
            IPAddress network = this.GetIpAddressesBinaryAnd(ipAddress, this.GetWildMask(subnetMask));
            return network.Equals(IPAddress.Any);
        }

        /// <summary>
        /// Gets the IP addresses inversion.
        /// </summary>
        /// <param name="ipAddress">
        /// The IP address.
        /// </param>
        /// <returns>
        /// Returns new instance of IP Address.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        [SuppressMessage(
            "Microsoft.StyleCop.CSharp.NamingRules", 
            "SA1305:FieldNamesMustNotUseHungarianNotation", 
            Justification = "Nothing Hungarian here")]
        public IPAddress GetIpAddressesInversion(IPAddress ipAddress)
        {
            byte[] ipBytes = ipAddress.GetAddressBytes();
            // The output is always four bytes, so only IPv4 input is handled; IPv6 input would
            // drop all but its first four bytes.
            byte[] inverced = new byte[4];

            for (int i = 0; i < inverced.Length; i++)
            {
                inverced[i] = (byte)~ipBytes[i];
            }

            return new IPAddress(inverced);
        }

        /// <summary>
        /// Does an IP Addresses Binary And operation.
        /// </summary>
        /// <param name="firstIpAddress">
        /// The first IP address.
        /// </param>
        /// <param name="secondIpAddress">
        /// The second IP address.
        /// </param>
        /// <returns>
        /// Returns new instance of IP Address.
        /// </returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Property name conflict")]
        public IPAddress GetIpAddressesBinaryAnd(IPAddress firstIpAddress, IPAddress secondIpAddress)
        {
            byte[] firstIPbytes = firstIpAddress.GetAddressBytes();
            byte[] secondIpBytes = secondIpAddress.GetAddressBytes();
            // Both inputs are read by the first four bytes only, so they must be IPv4 addresses.
            byte[] result = new byte[4];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)(firstIPbytes[i] & secondIpBytes[i]);
            }

            return new IPAddress(result);
        }
    }
}
