/*
 * Parses an IPv4 address or CIDR block, written with a prefix length or a dotted mask, into
 * numeric and dotted first-usable, last-usable and broadcast addresses, and validates address
 * strings. The constructor splits the input on the slash, works out the prefix length, and
 * converts the address through ConvertIpToNumber, which first runs ValidateNonRoutableAddress. It
 * then masks that number to get the range. Both static validators match a regex, range-check
 * octets and the optional prefix, and either return the address without its prefix or throw
 * IpAddressFormatException. Instances share nothing but the two compiled regexes.
 */
namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net;
    using System.Text.RegularExpressions;

    using Replay.Common.Contracts.Utilities.Validation;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Represents Block of IP Addresses for given range. With Network, Broadcast, and first and last ip addresses for CIDR range.
    /// </summary>
    public class IpAddressBlock
    {
        /// <summary>
        /// Unlike regexNonRoutableIp, the first and fourth octet alternatives end in 25[0-4], so
        /// 255 cannot match there. Groups 1 to 4 are the octets, because .NET numbers unnamed
        /// groups before named ones.
        /// </summary>
        private static readonly Regex regexIp =
            new Regex(
                @"^(?<ip>([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-4])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-4]))(/(?<cidr>\d{1,2}))?$",
                RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// ConvertIpToNumber validates through this pattern, so every address the constructor
        /// converts must match it.
        /// </summary>
        private static readonly Regex regexNonRoutableIp =
            new Regex(
                @"^(?<ip>([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5])\.([0-1]?[0-9]{1,2}|2[0-4]?[0-9]?|2[5][0-5]))(/(?<cidr>\d{1,2}))?$",
                RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Initializes a new instance of the <see cref="IpAddressBlock"/> class.
        /// </summary>
        /// <param name="network">Network CIDR.</param>
        [SuppressMessage(
            "Microsoft.StyleCop.CSharp.NamingRules", 
            "SA1305:FieldNamesMustNotUseHungarianNotation", 
            Justification = "Nothing Hungarian here")]
        public IpAddressBlock(string network)
        {
            // Stays 1 for a single-address block: no prefix, /32, or a dotted mask whose top bit
            // is 0.
            this.AvailableIPs = 1;
            uint ipnumber = 0;
            int maskbits = 0;
            string[] ipandmask = network.Split('/');
            if (ipandmask.Length == 2)
            {
                if (ipandmask[1].Length > 2)
                {
                    // All-zero and all-ones masks are rejected with ArgumentException, not with
                    // IpAddressFormatException.
                    if (ipandmask[1] ==
                        string.Format(NumberFormatInfo.CurrentInfo, "{0}.{0}.{0}.{0}", 0)
                        || ipandmask[1] ==
                        string.Format(NumberFormatInfo.CurrentInfo, "{0}.{0}.{0}.{0}", 255))
                    {
                        throw new ArgumentException(SafeFormatter.Format(
                            UtilitiesLocalization.Culture, 
                            UtilitiesLocalization.InvalidSubnetMask, 
                            ipandmask[1]));
                    }
                    else
                    {
                        IPAddress maskadd = IPAddress.Parse(ipandmask[1]);
                        byte[] maskaddbytes = maskadd.GetAddressBytes();
                        int subnetMask = (16777216 * Convert.ToInt32(maskaddbytes[0])) +
                                         (65536 * Convert.ToInt32(maskaddbytes[1])) + (256 * Convert.ToInt32(maskaddbytes[2])) +
                                         Convert.ToInt32(maskaddbytes[3]);
                        uint model = 2147483648;
                        for (int i = 0; i < 32; i++)
                        {
                            if ((model & subnetMask).Equals((long)model))
                            {
                                maskbits++;
                            }
                            else
                            {
                                break;
                            }

                            model >>= 1;
                        }
                    }
                }
                else
                {
                    // A numeric prefix must parse and lie in 1 to 32. Text such as "ab" or "0"
                    // throws.
                    if (!(int.TryParse(ipandmask[1], out maskbits) && maskbits > 0 && maskbits < 33))
                    {
                        throw new IpAddressFormatException(UtilitiesLocalization.InValidCidr);
                    }
                }
            }
            else 
            {
                // Two or more slashes are malformed. With no slash at all, maskbits stays 0 and
                // the input is treated as one address.
                if (ipandmask.Length > 2)
                {
                    throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                }
            }

            string firstUsableIpRange = ipandmask[0];
            string lastUsableIpRange = firstUsableIpRange;
            string broadcastIp = firstUsableIpRange;

            // Throws IpAddressFormatException for a malformed address or one whose first octet is
            // 0, so bad input fails here even with a valid prefix.
            ipnumber = ConvertIpToNumber(ipandmask[0]);
            this.FirstUsableIpNumber = this.LastUsableIpNumber = ipnumber;
            if (maskbits > 0 && maskbits < 32)
            {
                uint subnet = ~(uint.MaxValue >> maskbits);
                this.FirstUsableIpNumber = (ipnumber & subnet) + 1;
                this.LastUsableIpNumber = (ipnumber & subnet) | ~subnet;
                // The decrement excludes the broadcast address and the +1 above excludes the
                // network address, so a /30 gives two usable addresses.
                this.LastUsableIpNumber--;
                this.AvailableIPs = this.LastUsableIpNumber - this.FirstUsableIpNumber + 1;

                // On a little-endian machine BitConverter puts the least significant byte first,
                // so the "{3}.{2}.{1}.{0}" format prints the most significant octet first.
                byte[] fip = BitConverter.GetBytes(this.FirstUsableIpNumber);
                byte[] lip = BitConverter.GetBytes(this.LastUsableIpNumber);
                firstUsableIpRange = string.Format(
                    NumberFormatInfo.CurrentInfo, 
                    "{3}.{2}.{1}.{0}", 
                    fip[0], 
                    fip[1], 
                    fip[2], 
                    fip[3]);
                lastUsableIpRange = string.Format(
                    NumberFormatInfo.CurrentInfo,
                    "{3}.{2}.{1}.{0}",
                    lip[0],
                    lip[1],
                    lip[2],
                    lip[3]);
                // The low byte of LastUsableIpNumber is always 0xFE here, because the host bits
                // are all ones minus one. Adding 1 as an int therefore prints 255 with no carry
                // into other octets, for example 10.0.0.255.
                broadcastIp = string.Format(
                    NumberFormatInfo.CurrentInfo,
                    "{3}.{2}.{1}.{0}",
                    lip[0] + 1,
                    lip[1],
                    lip[2],
                    lip[3]);
            }
            else
            {
                if (!(maskbits == 0 || maskbits == 32))
                {
                    throw new IpAddressFormatException(UtilitiesLocalization.InValidCidr);
                }
            }

            // For a single-address block all three strings equal the address part, and
            // FirstUsableIpNumber equals LastUsableIpNumber.
            this.FirstUsableIp = firstUsableIpRange;
            this.LastUsableIp = lastUsableIpRange;
            this.CidrPrefixLength = maskbits;
            // Network keeps the raw input, including its prefix or dotted mask.
            this.Network = network;
            this.Broadcast = broadcastIp;
        }

        /// <summary>
        /// Gets or sets total number of IPV4 addresses available in this range.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "IPs",
            Justification = "Conflict with name IP")]
        public uint AvailableIPs { get; set; }

        /// <summary>
        /// Gets or sets first usable IP Address as IPv4 string.
        /// </summary>
        public string FirstUsableIp { get; set; }

        /// <summary>
        /// Gets or sets last usable IP Address as IPv4 string.
        /// </summary>
        public string LastUsableIp { get; set; }

        /// <summary>
        /// Gets or sets first usable IP Address as numeric number.
        /// </summary>
        public uint FirstUsableIpNumber { get; set; }

        /// <summary>
        /// Gets or sets last usable IP Address as numeric number.
        /// </summary>
        public uint LastUsableIpNumber { get; set; }

        /// <summary>
        /// Gets or sets cidr representation on network, like 192.168.0.0/24.
        /// </summary>
        public string Network { get; set; }

        /// <summary>
        /// Gets or sets CIDR Prefix length for given network.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming", 
            "CA1704:IdentifiersShouldBeSpelledCorrectly", 
            MessageId = "Cidr", 
            Justification = "Not sure what name should I give to make it happy.")]
        public int CidrPrefixLength { get; set; }

        /// <summary>
        /// Gets or sets broadcast IP Address for given network range, as IPv4 address.
        /// </summary>
        public string Broadcast { get; set; }

        /// <summary>
        /// Validates a non-routable IP address.
        /// </summary>
        /// <param name="ip">The IP address to validate.</param>
        /// <returns>Returns a valid non-routable IP.</returns>
        public static string ValidateNonRoutableAddress(string ip)
        {
            Match match = regexNonRoutableIp.Match(ip);

            if (match.Success)
            {
                // Group 1 is the first octet. The pattern limits it to 255, so Convert.ToByte
                // cannot overflow here.
                short octetFirst = Convert.ToByte(match.Groups[1].Value, CultureInfo.CurrentCulture.NumberFormat);

                // Only a leading 0 octet is rejected. Every other octet may be 0 or 255.
                if (octetFirst == 0 || octetFirst > 255)
                {
                    throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                }

                // The cidr group allows up to two digits, so values such as 33 or 99 match the
                // regex and are rejected here, as is 0.
                if (match.Groups["cidr"].Success)
                {
                    short bitMask = Convert.ToByte(match.Groups["cidr"].Value, CultureInfo.CurrentCulture.NumberFormat);
                    if (bitMask == 0 || bitMask > 32)
                    {
                        throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                    }
                }

                // Returns only the dotted address. ConvertIpToNumber relies on this when it splits
                // the result into exactly four parts.
                return match.Groups["ip"].Value;
            }

            // Anything the pattern does not match, such as extra text or fewer than four octets,
            // ends here.
            throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
        }

        /// <summary>
        /// Validates a routable IP address.
        /// </summary>
        /// <param name="ip">The IP address to validate.</param>
        /// <returns>Returns a valid routable IP.</returns>
        public static string ValidateRoutableAddress(string ip)
        {
            Match match = regexIp.Match(ip);

            if (match.Success)
            {
                // In the routable check both the first and the last octet must be between 1 and
                // 254.
                short octetFirst = Convert.ToByte(match.Groups[1].Value, CultureInfo.CurrentCulture.NumberFormat);

                if (octetFirst == 0 || octetFirst >= 255)
                {
                    throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                }

                // Group 4 is the fourth octet, for example 1 in 10.0.0.1.
                short octetLast = Convert.ToByte(match.Groups[4].Value, CultureInfo.CurrentCulture.NumberFormat);
                if (octetLast == 0 || octetLast >= 255)
                {
                    throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                }

                if (match.Groups["cidr"].Success)
                {
                    // The same 1 to 32 prefix rule as the non-routable check.
                    short bitMask = Convert.ToByte(match.Groups["cidr"].Value, CultureInfo.CurrentCulture.NumberFormat);
                    if (bitMask == 0 || bitMask > 32)
                    {
                        throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
                    }
                }

                return match.Groups["ip"].Value;
            }

            throw new IpAddressFormatException(UtilitiesLocalization.InValidIPAddress);
        }

        /// <summary>
        /// Converts IP Address to numeric representation.
        /// </summary>
        /// <param name="ip">IP Address to convert.</param>
        /// <returns>Numberic number of IP address.</returns>
        public static uint ConvertIpToNumber(string ip)
        {
            string[] ipInOctets = IpAddressBlock.ValidateNonRoutableAddress(ip).Split('.');
            NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;

            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt32(new[]
                                                {
                                                    Convert.ToByte(ipInOctets[3], nfi),
                                                    Convert.ToByte(ipInOctets[2], nfi),
                                                    Convert.ToByte(ipInOctets[1], nfi),
                                                    Convert.ToByte(ipInOctets[0], nfi)
                                                }, 0);
            }
            
            // On big-endian hardware the bytes already have that significance order, so the same
            // number results.
            return BitConverter.ToUInt32(new[]
                                                {
                                                    Convert.ToByte(ipInOctets[0], nfi),
                                                    Convert.ToByte(ipInOctets[1], nfi),
                                                    Convert.ToByte(ipInOctets[2], nfi),
                                                    Convert.ToByte(ipInOctets[3], nfi)
                                                }, 0);
        }
    }
}
