// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
namespace Amazon.ImportExport.Model
{
    public class CancelJobResponse
    {
        public bool Success { get; set; }
    }
}
