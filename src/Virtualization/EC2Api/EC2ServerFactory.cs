/*
 * Builds EC2Server instances for a region and zone, and checks whether credentials can reach EC2.
 * Both methods derive the service URL through EC2ImageIdRetriever.GetImageRegionUri and build a
 * new client from the account name and key. Each stores that client in the shared _ec2 field,
 * replacing any earlier one.
 */
using System;
using Replay.Common.Contracts.Cloud.Credentials;
using Amazon.EC2;
using Amazon.EC2.Model;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "It's Factory")]
    public class EC2ServerFactory : IEC2ServerFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Ec2ApiConfiguration _config;
        /// <summary>
        /// Holds the client most recently built by Create or Ping, and each call overwrites it. The
        /// server returned by Create keeps using the client passed to its constructor.
        /// </summary>
        private IAmazonEC2 _ec2;

        public EC2ServerFactory(Ec2ApiConfiguration config)
        {
            _logger.Info("Using EC2 API configuration: {0}", config.ToString());
            _config = config;
        }

        public IEC2Server Create(EC2BasicLocation basicLocation, AmazonCredentials credentials)
        {
            String uri = EC2ImageIdRetriever.GetImageRegionUri(basicLocation.Region, basicLocation.Zone);

            _logger.Debug("Trying to connect to a EC2 location {0}", credentials.ToString());
            _ec2 = new AmazonEC2Client(credentials.AccountName, credentials.AccountKey, new AmazonEC2Config { ServiceURL = uri });
            return new EC2Server(_ec2, basicLocation.Zone, _config);
        }

        public bool Ping(EC2BasicLocation basicLocation, AmazonCredentials credentials)
        {
            String uri = EC2ImageIdRetriever.GetImageRegionUri(basicLocation.Region, basicLocation.Zone);

            _logger.Debug("Trying to connect to a EC2 location {0}", credentials.ToString());
            try
            {
                _ec2 = new AmazonEC2Client(credentials.AccountName, credentials.AccountKey, new AmazonEC2Config { ServiceURL = uri });
                var request = new DescribeRegionsRequest();
                // DescribeRegions serves as an authenticated call with no side effects. Only
                // AmazonEC2Exception turns into false; any other exception propagates to the
                // caller.
                _ec2.DescribeRegions(request);
            }
            catch (AmazonEC2Exception ex)
            {
                _logger.WarnException(ex, "Caught exception trying to validate credentials");
                return false;
            }
            return true;
        }
    }
}
