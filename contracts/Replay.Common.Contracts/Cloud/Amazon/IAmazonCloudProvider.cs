using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;

namespace Replay.Common.Contracts.Cloud.Amazon
{
    /// <summary>
    /// Amazon S3, and AWS Import/Export jobs that seed a bucket from a shipped device or export
    /// it to one.
    /// </summary>
    public interface IAmazonCloudProvider : ICloudProvider
    {
        /// <summary>
        /// Asks the service to check the job's manifest without creating the job.
        /// </summary>
        void ValidateRequest(SeedJobRequest request);

        void CreateJob(SeedJobRequest request);

        void UpdateJob(string jobId, SeedJobRequest request);

        void CancelJob(string jobId);

        IEnumerable<SeedJob> SeedJobList();
    }
}
