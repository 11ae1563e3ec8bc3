// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using System;

namespace Amazon.ImportExport.Model
{
    public class Job
    {
        public string JobId { get; set; }

        public JobType JobType { get; set; }

        public DateTime CreationDate { get; set; }

        public bool IsCanceled { get; set; }
    }
}
