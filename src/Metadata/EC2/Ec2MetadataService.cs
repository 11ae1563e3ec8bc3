/*
 * Collects metadata about the EC2 instance the process runs on by reading paths of the instance
 * metadata service through the injected IContentLoader. ReadEc2Metadata first verifies that the
 * service is reachable and lists an instance id, then fills an Ec2Metadata object field by field.
 * A WebException anywhere in that path is logged as "not an EC2 instance" and any other exception
 * as a failure, and both make GetEc2Metadata return null. The readers for VPC, volumes, key names,
 * public key and user data catch their own exceptions and fall back to null or an empty
 * collection, so only the core fields can void the whole result.
 */
namespace Replay.Common.Implementation.Metadata.EC2
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;

    using Replay.Common.Contracts.Metadata.EC2;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// EC2 metadata service.
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    public class Ec2MetadataService : ConfigurableService<EC2MetadataConfiguration>, IEc2MetadataService
    {
        /// <summary>
        /// The service configuration name.
        /// </summary>
        public const string ServiceConfigurationName = "EC2MetadataService";
        /// <summary>
        /// Splits listing responses into lines; "\r\n" is tried first so a CRLF pair counts as one
        /// delimiter, e.g. "a\r\nb" gives "a" and "b" rather than an extra empty entry.
        /// </summary>
        private const string RegexContentDelimiterPattern = "\r\n|\n";
        private const string Ec2MetadataBaseLocation = "http://169.254.169.254";
        private const string Ec2MetadataInstanceIdLocation = "http://169.254.169.254/latest/meta-data/instance-id";
        private const string Ec2MetadataAmiIdLocation = "http://169.254.169.254/latest/meta-data/ami-id";
        private const string Ec2MetadataInstanceTypeLocation = "http://169.254.169.254/latest/meta-data/instance-type";
        private const string Ec2MetadataInstanceRegionLocation = "http://169.254.169.254/latest/meta-data/placement/availability-zone";
        private const string Ec2MetadataUserDataLocation = "http://169.254.169.254/latest/user-data";
        private const string Ec2MetadataSecurityGroupsLocation = "http://169.254.169.254/latest/meta-data/security-groups";
        /// <summary>
        /// These three listing locations end in a slash because an entry name is appended directly
        /// to them to form child locations.
        /// </summary>
        private const string Ec2MetadataVpcInfoLocation = "http://169.254.169.254/latest/meta-data/network/interfaces/macs/";
        private const string Ec2MetadataEbsInfoLocation = "http://169.254.169.254/latest/meta-data/block-device-mapping/";
        private const string Ec2MetadataKeyPairNamesLocation = "http://169.254.169.254/latest/meta-data/public-keys/";
        private const string Ec2MetadataPublicKeyLocation = "http://169.254.169.254/latest/meta-data/public-keys/0/openssh-key";
        /// <summary>
        /// Listing of the metadata root; verification only checks that it mentions instance-id.
        /// </summary>
        private const string Ec2MetadataVariables = "http://169.254.169.254/latest/meta-data/";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Every network read in this class goes through this loader, including the reachability
        /// check.
        /// </summary>
        private readonly IContentLoader _contentLoader;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ec2MetadataService"/> class.
        /// </summary>
        public Ec2MetadataService(IConfigurationService configurationService, IContentLoader contentLoader)
            : base(configurationService, ServiceConfigurationName, autoApplyConfiguration: true)
        {
            this._contentLoader = contentLoader;
        }

        /// <summary>
        /// Get EC2 machine metadata.
        /// </summary>
        public Ec2Metadata GetEc2Metadata()
        {
            return this.ReadEc2Metadata();
        }

        /// <summary>
        /// Keeps no configuration-derived state; ConnectionTimeout is fetched through
        /// ReadConfiguration at each verification instead.
        /// </summary>
        protected override void ApplyConfiguration(EC2MetadataConfiguration oldConfiguration, EC2MetadataConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Callers must handle a null result: both exception branches return null, with a
        /// WebException logged at trace level as the expected outcome off EC2.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to prevent crash")]
        private Ec2Metadata ReadEc2Metadata()
        {
            try
            {
                _logger.Trace("Try to get EC2 metadata");

                var ec2Metadata = new Ec2Metadata();
                // Verification must run before filling, so that a machine without a metadata
                // service fails fast with a WebException instead of on each individual load.
                this.VerifyMachineIsEc2Instance();
                this.FillEc2Metadata(ec2Metadata);

                _logger.Debug("EC2 metadata was retrieved successfully");
                return ec2Metadata;
            }
            catch (WebException exception)
            {
                _logger.TraceException(exception, "Failed to retrieve EC2 metadata. It is not EC2 instance.");
                return null;
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve EC2 metadata.");
                return null;
            }
        }

        private void FillEc2Metadata(Ec2Metadata ec2Metadata)
        {
            // Exceptions from the core loads here and from the top-level security group read are
            // not caught in FillEc2Metadata, so one failure discards everything gathered so far.
            ec2Metadata.InstanceId = this._contentLoader.LoadString(new Uri(Ec2MetadataInstanceIdLocation));
            ec2Metadata.Zone = this._contentLoader.LoadString(new Uri(Ec2MetadataInstanceRegionLocation));
            ec2Metadata.Region = this.ReadEc2MetadataInstanceRegion();
            // The description is derived from the parsed region, not from the zone text; see
            // GetEc2MetadataInstanceRegionDescription.
            ec2Metadata.RegionDescription = GetEc2MetadataInstanceRegionDescription(ec2Metadata.Region);
            ec2Metadata.InstanceType = this._contentLoader.LoadString(new Uri(Ec2MetadataInstanceTypeLocation));
            ec2Metadata.AmiId = this._contentLoader.LoadString(new Uri(Ec2MetadataAmiIdLocation));
            ec2Metadata.UserData = this.ReadEc2UserData();
            ec2Metadata.EbsVolumes = this.ReadEc2MetadataEbsInfos();
            ec2Metadata.VpcInfo = this.ReadEc2MetadataVpcInfo();
            ec2Metadata.SecurityGroupIds = this.ReadSecurityGroupIds(Ec2MetadataSecurityGroupsLocation);
            // Only the first key pair name is kept; an empty list gives null.
            ec2Metadata.KeyPairName = this.ReadEc2MetadataKeyPairNames().FirstOrDefault();
            // The public key is always read from index 0, independent of which key name was found.
            ec2Metadata.EncodedPublicKey = this.GetEncodedEc2MetadataPublicKey();
        }

        private EC2Region ReadEc2MetadataInstanceRegion()
        {
            // This re-reads the availability zone rather than reusing Zone. Matching is by region
            // prefix, so "us-west-1b" maps to USWest1 and a region not listed, such as "us-west-2b",
            // to Unknown.
            var value = this._contentLoader.LoadString(new Uri(Ec2MetadataInstanceRegionLocation));
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("us-east-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.USEast1;
                }
                else if (value.StartsWith("us-west-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.USWest1;
                }
                else if (value.StartsWith("eu-west-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.EUWest1;
                }
                else if (value.StartsWith("ap-southeast-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.APSoutheast1;
                }
                else if (value.StartsWith("ap-northeast-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.APNortheast1;
                }
                else if (value.StartsWith("us-gov-west-1", StringComparison.OrdinalIgnoreCase))
                {
                    return EC2Region.USGovWest1;
                }
            }

            return EC2Region.Unknown;
        }

        /// <summary>
        /// Returns info for the first MAC entry whose five reads all succeed; a failure for one MAC
        /// is logged and the next one tried. Null results when the listing is empty, fails, or
        /// every MAC fails.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "EC instance could not have VPC")]
        private Ec2VpcInfo ReadEc2MetadataVpcInfo()
        {
            _logger.Trace("Try to get VPC info of EC2 metadata.");

            try
            {
                var content = this._contentLoader.LoadString(new Uri(Ec2MetadataVpcInfoLocation));
                if (!string.IsNullOrEmpty(content))
                {
                    foreach (var mac in Regex.Split(content, RegexContentDelimiterPattern))
                    {
                        try
                        {
                            var ec2VpcInfo = new Ec2VpcInfo();
                            // Builds base + MAC entry + leaf with no separator added, so the entry
                            // is used exactly as listed.
                            ec2VpcInfo.VpcId = this._contentLoader.LoadString(new Uri(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Ec2MetadataVpcInfoLocation, mac, "vpc-id")));
                            ec2VpcInfo.SubnetId = this._contentLoader.LoadString(new Uri(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Ec2MetadataVpcInfoLocation, mac, "subnet-id")));
                            ec2VpcInfo.SubnetCidrBlock = this._contentLoader.LoadString(new Uri(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Ec2MetadataVpcInfoLocation, mac, "subnet-ipv4-cidr-block")));
                            ec2VpcInfo.VpcCidrBlock = this._contentLoader.LoadString(new Uri(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Ec2MetadataVpcInfoLocation, mac, "vpc-ipv4-cidr-block")));
                            ec2VpcInfo.SecurityGroupIds = this.ReadSecurityGroupIds(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Ec2MetadataVpcInfoLocation, mac, "security-group-ids"));

                            _logger.Debug("VPC info of EC2 metadata was retrieved successfully.");
                            return ec2VpcInfo;
                        }
                        catch
                        {
                            _logger.Debug("Failed to retrieve VPC info of EC2 metadata for '{0}' mac.", mac);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve VPC info of EC2 metadata.");
            }

            return null;
        }

        /// <summary>
        /// Each listed line becomes one group with that text as its Id; empty content gives an
        /// empty collection, never null. Load errors are not caught here and reach the caller.
        /// </summary>
        private Ec2SecurityGroupCollection ReadSecurityGroupIds(string location)
        {
            var content = this._contentLoader.LoadString(new Uri(location));
            var ec2SecurityGroups = new Ec2SecurityGroupCollection();
            if (!string.IsNullOrEmpty(content))
            {
                var groups = Regex.Split(content, RegexContentDelimiterPattern);
                foreach (var group in groups)
                {
                    ec2SecurityGroups.Add(new Ec2SecurityGroup { Id = group });
                }
            }

            return ec2SecurityGroups;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow caller to collect some metadata even if collecting EBS information fails")]
        private Ec2EbsVolumeCollection ReadEc2MetadataEbsInfos()
        {
            _logger.Trace("Try to get EBS infos of EC2 metadata");

            // Created outside the try so volumes added before an exception are still returned; the
            // result is never null.
            var ec2EbsVolumeCollection = new Ec2EbsVolumeCollection();
            try
            {
                var content = this._contentLoader.LoadString(new Uri(Ec2MetadataEbsInfoLocation));
                if (!string.IsNullOrEmpty(content))
                {
                    foreach (var name in Regex.Split(content, RegexContentDelimiterPattern))
                    {
                        // Takes the entry named exactly "ami" (case-sensitive) and any entry
                        // starting with "ebs" in any case, e.g. "EBS2"; other entries are skipped.
                        if ((name == "ami") || name.StartsWith("ebs", StringComparison.OrdinalIgnoreCase))
                        {
                            // Child location is the base plus the entry name, e.g. base + "ebs1".
                            foreach (var ec2EbsVolume in this.ReadEc2MetadataEbsInfo(string.Format(CultureInfo.InvariantCulture, "{0}{1}", Ec2MetadataEbsInfoLocation, name)))
                            {
                                ec2EbsVolumeCollection.Add(ec2EbsVolume);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve volume infos of EC2 metadata.");
            }

            return ec2EbsVolumeCollection;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow caller to collect EBS information for every volume even if it fails for one of them")]
        private IEnumerable<Ec2EbsVolume> ReadEc2MetadataEbsInfo(string location)
        {
            var ec2EbsVolumes = new Collection<Ec2EbsVolume>();
            try
            {
                // Each line at the location becomes a volume named by that line; a failed load
                // yields an empty collection, so one bad location does not stop the others.
                var content = this._contentLoader.LoadString(new Uri(location));
                if (!string.IsNullOrEmpty(content))
                {
                    foreach (var name in Regex.Split(content, RegexContentDelimiterPattern))
                    {
                        ec2EbsVolumes.Add(new Ec2EbsVolume { Name = name });
                    }

                    _logger.Trace("Volume infos of EC2 metadata was retrieved successfully from '{0}' location", location);
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve volume infos of EC2 metadata from '{0}' location.", location);
            }

            return ec2EbsVolumes;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow caller to collect some metadata even if key pair's name fails")]
        private IEnumerable<string> ReadEc2MetadataKeyPairNames()
        {
            var ec2KeyPairNames = new Collection<string>();
            try
            {
                var content = this._contentLoader.LoadString(new Uri(Ec2MetadataKeyPairNamesLocation));
                if (!string.IsNullOrEmpty(content))
                {
                    foreach (var keyData in Regex.Split(content, RegexContentDelimiterPattern))
                    {
                        // Keeps the text after the first '=', e.g. "0=my-key" gives "my-key"; with
                        // no '=', IndexOf returns -1, the start index becomes 0 and the whole line
                        // is kept.
                        ec2KeyPairNames.Add(keyData.Substring(keyData.IndexOf('=') + 1));
                    }

                    _logger.Trace("Public key pair names of EC2 metadata was retrieved successfully from '{0}' location", Ec2MetadataKeyPairNamesLocation);
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve public key pair names of EC2 metadata from '{0}' location.", Ec2MetadataKeyPairNamesLocation);
            }

            return ec2KeyPairNames;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow caller to collect some metadata even if public key fails")]
        private string GetEncodedEc2MetadataPublicKey()
        {
            _logger.Trace("Try to get public key of EC2 metadata.");

            try
            {
                // The key is read as raw bytes and returned Base64-encoded; any exception,
                // including one from encoding, yields null.
                var publicKeyBlob = this._contentLoader.LoadBlob(new Uri(Ec2MetadataPublicKeyLocation));
                return Convert.ToBase64String(publicKeyBlob);
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Failed to retrieve public key of EC2 metadata from {0}", Ec2MetadataPublicKeyLocation);
                return null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow caller to collect some metadata even if user data fails")]
        private byte[] ReadEc2UserData()
        {
            _logger.Trace("Try to get user data of EC2 metadata.");

            try
            {
                // A WebException is logged at trace level as absent user data; any other exception
                // is logged as a warning; both give null.
                return this._contentLoader.LoadBlob(new Uri(Ec2MetadataUserDataLocation));
            }
            catch (WebException exception)
            {
                _logger.TraceException(exception, "There is no user data of EC2 metadata.");
                return null;
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Failed to retrieve user data of EC2 metadata.");
                return null;
            }
        }

        private void VerifyMachineIsEc2Instance()
        {
            // First step: the connection check with the configured timeout, which throws
            // WebException if the base location is unreachable or answers with a status other than
            // OK.
            this._contentLoader.TryConnect(
                new Uri(Ec2MetadataBaseLocation),
                this.ReadConfiguration().ConnectionTimeout);

            var content = this._contentLoader.LoadString(new Uri(Ec2MetadataVariables));
            // Second step: reachable but without instance-id in the listing is treated as blocked
            // access and also raised as WebException, which ReadEc2Metadata classifies as not EC2.
            if (!content.Contains("instance-id"))
            {
                _logger.Debug("Error retrieving base EC2 metadata. Check your Firewall settings and add exception for " + Ec2MetadataBaseLocation + ". Please check software or hardware settings that could influence the network.");
                throw new WebException(MetadataLocalization.ErrorRetrievingBaseEcMetadataBecauseOfFirewall);
            }
        }

        private static string GetEc2MetadataInstanceRegionDescription(EC2Region region)
        {
            switch (region)
            {
                case EC2Region.APSoutheast1:
                    return "Asia Pacific (Singapore)";
                case EC2Region.APNortheast1:
                    return "Asia Pacific (Tokyo)";
                case EC2Region.EUWest1:
                    return "EU West (Ireland)";
                case EC2Region.USEast1:
                    return "US East (Virginia)";
                case EC2Region.USWest1:
                    return "US West (N. California)";
                case EC2Region.USGovWest1:
                    return "AWS GovCloud (US)";
                default:
                    // Regions without a description here, including Unknown, fall back to the enum
                    // member's name.
                    return region.ToString();
            }
        }
    }
}
