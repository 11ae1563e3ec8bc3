// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using Amazon.Runtime;

namespace Amazon.ImportExport.Model
{
    public class InvalidJobIdException : AmazonServiceException
    {
        public InvalidJobIdException(string message)
            : base(message)
        {
        }
    }
}
