/*
 * Extends the SDK S3 client to expose its configured MaxErrorRetry as RetryCount and a fixed
 * one-second Delay for AmazonReadStream's retry loop.
 */
using System;
using Amazon.S3;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    public class AmazonS3Client: global::Amazon.S3.AmazonS3Client, IAmazonS3Client
    {
        private readonly TimeSpan _delay = TimeSpan.FromSeconds(1);
        public AmazonS3Client(string accessKey, string secretKey, AmazonS3Config config):
            base(accessKey, secretKey, config)
        {}

        public int RetryCount => Config.MaxErrorRetry;

        public TimeSpan Delay
        {
            get { return _delay; }
        }
    }
}
