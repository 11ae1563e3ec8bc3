// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
namespace Amazon.ImportExport.Model
{
    public class CreateJobResponse
    {
        public string JobId { get; set; }

        public JobType JobType { get; set; }
    }
}
