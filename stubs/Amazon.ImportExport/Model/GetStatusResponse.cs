// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using System;

namespace Amazon.ImportExport.Model
{
    public class GetStatusResponse
    {
        public string JobId { get; set; }

        public JobType JobType { get; set; }

        public DateTime CreationDate { get; set; }

        public string CurrentManifest { get; set; }

        public string ProgressCode { get; set; }

        public string ProgressMessage { get; set; }

        public string LocationCode { get; set; }

        public string LocationMessage { get; set; }

        public string Carrier { get; set; }

        public string TrackingNumber { get; set; }

        public string LogBucket { get; set; }

        public string LogKey { get; set; }

        internal object MemberwiseCopy()
        {
            return MemberwiseClone();
        }
    }
}
