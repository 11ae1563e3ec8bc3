// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
using System;
using Amazon.ImportExport.Model;

namespace Amazon.ImportExport
{
    public interface IAmazonImportExport : IDisposable
    {
        CreateJobResponse CreateJob(CreateJobRequest request);

        UpdateJobResponse UpdateJob(UpdateJobRequest request);

        CancelJobResponse CancelJob(CancelJobRequest request);

        ListJobsResponse ListJobs();

        GetStatusResponse GetStatus(GetStatusRequest request);
    }
}
