// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using System.Collections.Generic;

namespace Amazon.ImportExport.Model
{
    public class ListJobsResponse
    {
        public List<Job> Jobs { get; set; }
    }
}
