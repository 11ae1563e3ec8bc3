// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;

namespace Amazon.ImportExport
{
    public class AmazonImportExportConfig : ClientConfig
    {
        public AmazonImportExportConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration { Name = DefaultConfigurationMode.Standard, RetryMode = RequestRetryMode.Standard } }))
        {
        }

        public override string RegionEndpointServiceName => "importexport";

        public override string ServiceVersion => "2010-06-01";

        public override string UserAgent => "ImportExport";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters)
        {
            return new Endpoint(ServiceURL ?? "https://importexport.amazonaws.com");
        }
    }
}
