// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
namespace Amazon.ImportExport.Model
{
    public class CreateJobRequest
    {
        public JobType JobType { get; set; }

        public string Manifest { get; set; }

        public bool ValidateOnly { get; set; }
    }
}
