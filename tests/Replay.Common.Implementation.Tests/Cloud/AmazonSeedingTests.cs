/*
 * Tests the seed-job manifest that AmazonHelper builds from attributes on request properties, and
 * the create, list, update and cancel cycle of seed jobs on AmazonCloudProvider. The manifest test
 * covers required and optional values, a property that depends on another, enum values with and
 * without a manifest name, a nested class and a list.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Cloud.Amazon;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud.Amazon;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    public class AmazonSeedingTests
    {
        public enum Level
        {
            /// <summary>
            /// Only Standard carries a manifest name; the second test shows Unnamed leaves
            /// serviceLevel out.
            /// </summary>
            [ManifestValue("standard")] Standard,
            Unnamed
        }

        /// <summary>
        /// Marks a class whose properties are written as an indented block under the parent key.
        /// </summary>
        [ManifestClass]
        public class Address
        {
            [ManifestProperty("name", IsRequired = true)] public string Name { get; set; }
        }

        public class Import : ImportJobRequest
        {
            [ManifestProperty("bucket", IsRequired = true)] public string Bucket { get; set; }
            [ManifestProperty("deviceId")] public string DeviceId { get; set; }
            /// <summary>
            /// Written only when DeviceId has a value.
            /// </summary>
            [ManifestProperty("eraseDevice", DependsOn = "DeviceId")] public string Erase { get; set; }
            [ManifestProperty("serviceLevel")] public Level ServiceLevel { get; set; }
            [ManifestProperty("returnAddress")] public Address ReturnAddress { get; set; }
            /// <summary>
            /// Each item goes on its own indented line after the "-" prefix.
            /// </summary>
            [ManifestCollectionProperty("notificationEmail", ItemPrefix = "-")] public string[] Emails { get; set; }
        }

        public class Export : SeedJobRequest
        {
        }

        [Fact]
        public void ManifestIsWrittenFromTheAnnotatedProperties()
        {
            // Keys come out in declaration order. The empty bucket is still written because it is
            // required, while the null DeviceId drops both deviceId and eraseDevice. The nested
            // address and the e-mails are indented with a tab.
            var request = new Import { Bucket = "", Erase = "yes", ServiceLevel = Level.Standard, ReturnAddress = new Address { Name = "Jane" }, Emails = new[] { "a@b", "c@d" } };
            Assert.Equal("manifestVersion: 2.0\nbucket: \nserviceLevel: standard\nreturnAddress:\n\tname: Jane\nnotificationEmail:\n\t- a@b\n\t- c@d\n",
                AmazonHelper.GenerateSeedManifest(request));
            request.DeviceId = "49382";
            request.ServiceLevel = Level.Unnamed;
            // Once DeviceId is set, eraseDevice follows it. Unnamed has no manifest name, so
            // serviceLevel is skipped and returnAddress comes next.
            Assert.Contains("deviceId: 49382\neraseDevice: yes\nreturnAddress", AmazonHelper.GenerateSeedManifest(request));
        }

        [Fact]
        public void JobsAreCreatedListedUpdatedAndCancelled()
        {
            var credentials = new AmazonCredentials { AccountName = "key", AccountKey = "secret", ServiceEndpoint = "http://127.0.0.1:9" };
            using (var provider = new AmazonCloudProvider(credentials, new AmazonCloudConfiguration(), null, false))
            {
                var request = new Import { Bucket = "seed", DeviceId = "49382" };
                // A request with a bucket and a device id passes validation without throwing.
                provider.ValidateRequest(request);
                Assert.Empty(provider.SeedJobList());

                provider.CreateJob(request);
                var job = provider.SeedJobList().Single();
                Assert.Equal(SeedJobType.Import, job.SeedType);
                Assert.Equal(SeedJobStatus.Pending, job.Status);
                // A new job is listed as an import, pending, with its device not yet received.
                Assert.Equal(DeviceLocationStatus.NotReceived, job.LocationStatus);

                // Updating with an export request changes the job type, and cancelling then marks
                // the job Canceled.
                provider.UpdateJob(job.Id, new Export());
                provider.CancelJob(job.Id);
                job = provider.SeedJobList().Single();
                Assert.Equal(SeedJobType.Export, job.SeedType);
                Assert.Equal(SeedJobStatus.Canceled, job.Status);
            }
        }
    }
}
