/*
 * One AWS Import/Export job as its status call returns it: its kind and progress, where its device
 * is, how it ships and where its log lies.
 */
using System;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// An AWS Import/Export job as its status reports it.
    /// </summary>
    public class SeedJob
    {
        public string Id { get; set; }

        public DateTime CreationDate { get; set; }

        public SeedJobType SeedType { get; set; }

        public SeedJobStatus Status { get; set; }

        public string StatusMessage { get; set; }

        public DeviceLocationStatus LocationStatus { get; set; }

        public string LocationMessage { get; set; }

        public string LocationCode { get; set; }

        public string Carrier { get; set; }

        /// <summary>
        /// The carrier's tracking number for the shipped device.
        /// </summary>
        public string TrackingNumber { get; set; }

        /// <summary>
        /// The key of the job's log object inside LogBucket.
        /// </summary>
        public string LogKey { get; set; }

        public string LogBucket { get; set; }
    }
}
