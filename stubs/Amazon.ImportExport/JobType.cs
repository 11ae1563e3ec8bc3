// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using Amazon.Runtime;

namespace Amazon.ImportExport
{
    public sealed class JobType : ConstantClass
    {
        public static readonly JobType Import = new JobType("Import");

        public static readonly JobType Export = new JobType("Export");

        private JobType(string value)
            : base(value)
        {
        }
    }
}
