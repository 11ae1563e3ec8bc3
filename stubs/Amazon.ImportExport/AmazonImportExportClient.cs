// Stands in for AWSSDK.ImportExport (the AWS Import/Export client of the AWS SDK for .NET),
// which no registry serves.
// The service is an in-memory job list shared by all clients of the process (the account's jobs):
// CreateJob adds a Pending job whose device AWS has not received, CancelJob marks it Canceled,
// UpdateJob changes its type and manifest. As the service does, each call needs its required
// parameters (MissingParameterException) and a known job id (InvalidJobIdException).
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.ImportExport.Model;

namespace Amazon.ImportExport
{
    public class AmazonImportExportClient : IAmazonImportExport
    {
        private static readonly List<GetStatusResponse> _jobs = new List<GetStatusResponse>();

        public AmazonImportExportClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonImportExportConfig clientConfig)
        {
        }

        public CreateJobResponse CreateJob(CreateJobRequest request)
        {
            Require(request.JobType, "JobType");
            Require(request.Manifest, "Manifest");
            var jobId = Guid.NewGuid().ToString("N").Substring(0, 5).ToUpperInvariant();
            if (!request.ValidateOnly)
            {
                lock (_jobs)
                {
                    _jobs.Add(new GetStatusResponse
                    {
                        JobId = jobId, JobType = request.JobType, CreationDate = DateTime.UtcNow, CurrentManifest = request.Manifest,
                        ProgressCode = "Pending", ProgressMessage = "The specified job has not started.",
                        LocationCode = "NotReceived", LocationMessage = "AWS has not received your device."
                    });
                }
            }

            return new CreateJobResponse { JobId = jobId, JobType = request.JobType };
        }

        public UpdateJobResponse UpdateJob(UpdateJobRequest request)
        {
            Require(request.JobType, "JobType");
            Require(request.Manifest, "Manifest");
            var job = Find(request.JobId);
            job.JobType = request.JobType;
            job.CurrentManifest = request.Manifest;
            return new UpdateJobResponse { Success = true };
        }

        public CancelJobResponse CancelJob(CancelJobRequest request)
        {
            var job = Find(request.JobId);
            job.ProgressCode = "Canceled";
            job.ProgressMessage = "The job was canceled.";
            return new CancelJobResponse { Success = true };
        }

        public ListJobsResponse ListJobs()
        {
            lock (_jobs)
            {
                return new ListJobsResponse
                {
                    Jobs = _jobs.Select(x => new Job { JobId = x.JobId, JobType = x.JobType, CreationDate = x.CreationDate, IsCanceled = x.ProgressCode == "Canceled" }).ToList()
                };
            }
        }

        public GetStatusResponse GetStatus(GetStatusRequest request)
        {
            return (GetStatusResponse)Find(request.JobId).MemberwiseCopy();
        }

        public void Dispose()
        {
        }

        private static GetStatusResponse Find(string jobId)
        {
            Require(jobId, "JobId");
            lock (_jobs)
            {
                var job = _jobs.FirstOrDefault(x => x.JobId == jobId);
                if (job == null)
                {
                    throw new InvalidJobIdException("No such job " + jobId);
                }

                return job;
            }
        }

        private static void Require(object value, string name)
        {
            if (value == null || value as string == string.Empty)
            {
                throw new MissingParameterException("The request must contain the parameter " + name);
            }
        }
    }
}
