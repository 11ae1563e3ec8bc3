/*
 * Checks CIDR block arithmetic, the rejection of malformed blocks and masks, and the validator's
 * routable, mask and reserved-range checks.
 */
using System;
using System.Net;
using Replay.Common.Contracts.Utilities.Validation;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class IpAddressTests
    {
        [Fact]
        public void ComputesCidrBlocks()
        {
            var block = new IpAddressBlock("192.168.10.77/24");
            Assert.Equal("192.168.10.1", block.FirstUsableIp);
            Assert.Equal("192.168.10.254", block.LastUsableIp);
            Assert.Equal("192.168.10.255", block.Broadcast);
            Assert.Equal(254u, block.AvailableIPs);
            Assert.Equal(24, block.CidrPrefixLength);

            var masked = new IpAddressBlock("10.1.0.0/255.255.252.0");
            Assert.Equal(22, masked.CidrPrefixLength);
            Assert.Equal("10.1.3.254", masked.LastUsableIp);

            // Without a prefix the block is one address, so its first and last usable numbers
            // coincide.
            var single = new IpAddressBlock("10.1.2.3");
            Assert.Equal(1u, single.AvailableIPs);
            Assert.Equal(single.FirstUsableIpNumber, single.LastUsableIpNumber);
            // The suffix is dropped and the octets are packed most significant first: 10, 1, 2, 3
            // become 0x0A, 0x01, 0x02, 0x03.
            Assert.Equal(0x0A010203u, IpAddressBlock.ConvertIpToNumber("10.1.2.3/8"));
        }

        [Fact]
        public void RejectsMalformedBlocks()
        {
            // Prefix lengths 33 and 0 are out of range, as are a three-octet address and a second
            // slash.
            Assert.Throws<IpAddressFormatException>(() => new IpAddressBlock("10.0.0.0/33"));
            Assert.Throws<IpAddressFormatException>(() => new IpAddressBlock("10.0.0.0/0"));
            Assert.Throws<IpAddressFormatException>(() => new IpAddressBlock("10.0.0/24"));
            Assert.Throws<IpAddressFormatException>(() => new IpAddressBlock("10.0.0.0/8/8"));
            // An all-ones mask fails with a plain ArgumentException rather than the format
            // exception, and the message quotes the mask.
            var mask = Assert.Throws<ArgumentException>(() => new IpAddressBlock("10.0.0.0/255.255.255.255"));
            Assert.Equal("Invalid subnet mask '255.255.255.255'.", mask.Message);

            Assert.Equal("10.0.0.1", IpAddressBlock.ValidateRoutableAddress("10.0.0.1/8"));
            Assert.Throws<IpAddressFormatException>(() => IpAddressBlock.ValidateRoutableAddress("10.0.0.255"));
            Assert.Equal("10.0.0.255", IpAddressBlock.ValidateNonRoutableAddress("10.0.0.255"));
            Assert.Throws<IpAddressFormatException>(() => IpAddressBlock.ValidateNonRoutableAddress("0.1.2.3"));
        }

        [Fact]
        public void ValidatesAddresses()
        {
            var validator = new IPValidator();
            Assert.True(validator.IsValidRoutableIpAddress("192.168.1.10"));
            Assert.False(validator.IsValidRoutableIpAddress("192.168.1.255"));
            Assert.True(validator.IsValidNonRoutableIpAddress("192.168.1.255"));
            Assert.False(validator.IsValidNonRoutableIpAddress("300.1.1.1"));

            var mask = IPAddress.Parse("255.255.255.0");
            Assert.Equal(IPAddress.Parse("192.168.1.0"), validator.GetNetworkAddress(IPAddress.Parse("192.168.1.77"), mask));
            Assert.Equal(IPAddress.Parse("0.0.0.255"), validator.GetWildMask(mask));
            // A pair passes only when the address has no host bits under the mask: .0 passes, .5
            // does not.
            Assert.True(validator.IsValidIpAddressSubnetMaskPair(IPAddress.Parse("192.168.1.0"), mask));
            Assert.False(validator.IsValidIpAddressSubnetMaskPair(IPAddress.Parse("192.168.1.5"), mask));
        }

        [Fact]
        public void ReservedRangesIncludeTheirNetworkAndBroadcastAddresses()
        {
            var validator = new IPValidator();
            Assert.True(validator.IsReserved("127.0.0.1"));
            Assert.True(validator.IsReserved("127.0.0.0"));
            Assert.True(validator.IsReserved("127.255.255.255"));
            Assert.True(validator.IsReserved("192.0.0.170"));
            Assert.False(validator.IsReserved("192.0.0.172"));
            Assert.False(validator.IsReserved("8.8.8.8"));
        }
    }
}
