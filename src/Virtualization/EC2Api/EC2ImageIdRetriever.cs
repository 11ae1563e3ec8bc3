/*
 * Resolves which Amazon Machine Image (AMI) ID to use for a Windows virtual machine of a given
 * architecture and operating system in the account's current EC2 region, and builds EC2 endpoint
 * URLs from a region enum. GetImageId first checks an in-memory cache of ImageType entries. On a
 * miss it asks EC2 for the previous AMI ID under fixed platform, architecture and root-device
 * filters. If that finds nothing, it takes the first Amazon-owned image under the same filters.
 * The current region is resolved once through an availability-zone query and then reused, and the
 * cache list is read and written only while holding _syncRoot.
 */
using Amazon.EC2.Model;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// Depends on the injected server for its Amazon client; every EC2 call in this class goes
    /// through that client.
    /// </summary>
    public class EC2ImageIdRetriever : IEC2ImageIdRetriever
    {
        /// <summary>
        /// These constants become filter values and the owner in DescribeImages requests, so
        /// changing one changes which AMIs can match.
        /// </summary>
        private const string Platform = "windows";
        private const string TagKey = "OS";
        private const string Owner = "amazon";
        private const string RootType = "ebs";

        /// <summary>
        /// Maps AWS region names to the region enum in list order, and the order matters: USWest
        /// appears twice, so a lookup without a zone settles on "us-west-1". The empty-name entry
        /// lets EC2Region.Unknown produce an endpoint without a region part.
        /// </summary>
        private static readonly List<Tuple<string, EC2Region>> RegionNamesMap = new List<Tuple<string, EC2Region>>
        {
            new Tuple<string, EC2Region>("us-east-1", EC2Region.USEast),
            new Tuple<string, EC2Region>("eu-west-1", EC2Region.Europe),
            new Tuple<string, EC2Region>("us-west-1", EC2Region.USWest),
            new Tuple<string, EC2Region>("us-west-2", EC2Region.USWest),
            new Tuple<string, EC2Region>("ap-southeast-1", EC2Region.AsiaPacific),
            new Tuple<string, EC2Region>("ap-northeast-1", EC2Region.AsiaPacificTokyo),
            new Tuple<string, EC2Region>("us-gov-west-1", EC2Region.USGovCloud),
            new Tuple<string, EC2Region>(string.Empty, EC2Region.Unknown)
        };

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards Images, which GetImageId reads and appends to from different threads.
        /// </summary>
        private readonly object _syncRoot;
        private IEC2Server _ec2Server;
        /// <summary>
        /// Stays Unknown until an availability-zone lookup succeeds; GetCurrentRegion treats
        /// Unknown as "not yet resolved".
        /// </summary>
        private EC2Region _currentRegion = EC2Region.Unknown;

        public EC2ImageIdRetriever(IEC2Server ec2Server)
        {
            _ec2Server = ec2Server;
            Images = new Collection<ImageType>();

            _syncRoot = new object();
        }

        public ICollection<ImageType> Images
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the cached or newly found AMI ID, or null when EC2 has no image under either
        /// filter set. The region is resolved before the cache check, so the first call always
        /// reaches EC2 once.
        /// </summary>
        public string GetImageId(string previousAmiId, VirtualMachineArchitecture architecture, VirtualMachineOperatingSystem operatingSystem)
        {
            var region = GetCurrentRegion();
            _logger.Debug("Getting AMI for type {2}, OS {1}, region {0}", region, operatingSystem, architecture);
            ImageType image;
            lock (_syncRoot)
            {
                // A cache hit needs the exact previous ID, so an entry cached from the fallback
                // search is reused only when the caller passes that same ID back. Entries whose
                // region is Unknown match in any region.
                image = Images.FirstOrDefault(
                     img => img.Id == previousAmiId && img.OperatingSystem == operatingSystem
                                                    && (img.Region == EC2Region.Unknown || img.Region == region)
                                                    && img.Architecture == architecture);
            }
            if (image != null)
            {
                return image.Id;
            }

            // An unsupported architecture throws here, before any image query is sent.
            var awsImageArch = GetImageArchitecture(architecture);

            // first try to get AMI with previous ID
            var filters = new List<Filter>
            {
                new Filter
                {
                    Name = "image-id",
                    Values = new List<string> {previousAmiId},
                },

                new Filter
                {
                    Name = "platform",
                    Values = new List<string> {Platform},
                },

                new Filter
                {
                    Name = "architecture",
                    Values = new List<string> { awsImageArch },
                },

                new Filter
                {
                    Name = "root-device-type",
                    Values = new List<string> { RootType },
                }
            };

            // No owner list is passed, so the previous ID may belong to any owner, as long as it
            // still exists and fits the platform, architecture and root-device filters.
            var awsImage = FindImage(filters, null);

            if (awsImage == null)
            {
                // then try to get latest amazon AMI
                // there must be AMI with required platform type, architecture, owner (amazon) and root type
                // we don't specify OS because in AWS we have images "server-2008 r2 (amd64)", "server-2012 r2 (amd64)", "server-2012 (amd64)",
                // but there is no "serwer-2008 (amd64)"
                filters = new List<Filter>
                {
                    new Filter
                    {
                        Name = "platform",
                        Values = new List<string> {Platform},
                    },

                    new Filter
                    {
                        Name = "architecture",
                        Values = new List<string> { awsImageArch },
                    },

                    new Filter
                    {
                        Name = "root-device-type",
                        Values = new List<string> { RootType },
                    }
                };

                // The fallback drops the image-id filter and requires Amazon as the owner, so any
                // Amazon Windows EBS image of the right architecture can be picked.
                awsImage = FindImage(filters, new List<string> { Owner });

                if (awsImage == null)
                {
                    return null;
                }
            }

            // The entry records the resolved current region and the requested operating system,
            // not values read from the AWS image.
            image = new ImageType
            {
                Id = awsImage.ImageId,
                Region = region,
                OperatingSystem = operatingSystem,
                Architecture = architecture,
            };

            // Checked and added under the lock, so two threads can't both add the same key and no
            // check reads the list while another thread adds to it. The first image cached for a
            // key wins; later ids for that key are returned but not stored.
            lock (_syncRoot)
            {
                // The key here is operating system, region and architecture, without the ID.
                if (!Images.Any(img => img.OperatingSystem == operatingSystem && img.Region == region && img.Architecture == architecture))
                {
                    Images.Add(image);
                }
            }

            return image.Id;

        }

        /// <summary>
        /// Sends one DescribeImages request and returns the first image in response order, or null
        /// when none match; no sorting by date or name is applied.
        /// </summary>
        private Image FindImage(List<Filter> filters, List<string> owners)
        {
            var request = new DescribeImagesRequest
            {
                Owners = owners,
                Filters = filters
            };

            var client = _ec2Server.AmazonClient;
            var result = client.DescribeImages(request);

            if (!result.Images.Any())
            {
                return null;
            }

            var image = result.Images.First();
            if (result.Images.Count > 1)
            {
                _logger.Debug("{0} AMIs match given criteria", result.Images.Count);
            }

            _logger.Debug("Image with ID {0}, Name {1} was selected", image.ImageId, image.Name);

            return image;
        }

        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings", Justification = "need string everywhere")]
        public static string GetImageRegionUri(EC2Region ec2Region, string zone)
        {
            var region = RegionNamesMap.FirstOrDefault(x => x.Item2 == ec2Region && (string.IsNullOrEmpty(zone) || zone.StartsWith(x.Item1, StringComparison.OrdinalIgnoreCase)));
            if (region == null)
            {
                // Reached when the enum value has no entry, or when no entry's name is a prefix of
                // the given zone.
                throw new InvalidEnumArgumentException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.AmazonDoesnSupportThisRegion, ec2Region));
            }
            return string.Format(CultureInfo.InvariantCulture, "https://ec2.{0}{1}amazonaws.com", region.Item1, string.IsNullOrEmpty(region.Item1) ? string.Empty : ".");
        }

        /// <summary>
        /// Uses the region of the first availability zone that EC2 returns, and caches it in
        /// _currentRegion.
        /// </summary>
        private EC2Region GetCurrentRegion()
        {
            if (_currentRegion != EC2Region.Unknown)
            {
                return _currentRegion;
            }

            var response = _ec2Server.AmazonClient.DescribeAvailabilityZones(new DescribeAvailabilityZonesRequest());
            var zone = response.AvailabilityZones.FirstOrDefault();

            // When no zones come back, the result is Unknown and nothing is cached, so the next
            // call queries EC2 again.
            if (zone != null)
            {
                var name = zone.RegionName;
                // Matches the region name exactly and case-sensitively; an unmapped name throws
                // instead of falling back to Unknown.
                var region = RegionNamesMap.Find(x => x.Item1 == name);
                if (region == null)
                {
                    throw new ArgumentException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.UnknownAmazonRegionName, name));
                }

                _currentRegion = region.Item2;
            }

            return _currentRegion;
        }

        /// <summary>
        /// Turns the architecture enum into the EC2 "architecture" filter value: X86 becomes "i386"
        /// and X64 becomes "x86_64". Any other value throws InvalidEnumArgumentException.
        /// </summary>
        private static string GetImageArchitecture(VirtualMachineArchitecture architecture)
        {
            string awsImageArch = null;

            switch (architecture)
            {
                case VirtualMachineArchitecture.X86:
                    awsImageArch = "i386";
                    break;

                case VirtualMachineArchitecture.X64:
                    awsImageArch = "x86_64";
                    break;

                default:
                    throw new InvalidEnumArgumentException(VirtualizationLocalization.AmazonDoesnSupportThisArchitecture);
            }
            return awsImageArch;
        }
    }
}
