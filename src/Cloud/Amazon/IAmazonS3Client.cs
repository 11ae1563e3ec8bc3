/*
 * Combines the Amazon S3 client contract with IDisposable and adds a read-only retry count and
 * delay.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    /// <summary>
    /// Defines interface methods.
    /// </summary>
    public interface IAmazonS3Client : IAmazonS3, IDisposable
    {
        int RetryCount { get; }

        TimeSpan Delay { get; }
    }
}
