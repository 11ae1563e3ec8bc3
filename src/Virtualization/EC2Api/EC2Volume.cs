/*
 * Represents one EBS volume by ID and reads and writes its tags through the owning server's EC2
 * client. Tags are never stored locally, so every read of Tags, including those made inside AddTag
 * and FindTag, issues a fresh DescribeTags filtered on this volume's ID.
 */
using System.Collections.Generic;
using System.Linq;
using Amazon.EC2.Model;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public class EC2Volume : IEC2Volume
    {
        private readonly IEC2Server _server;

        public EC2Volume(IEC2Server server)
        {
            _server = server;
        }

        public string VolumeId { get; set; }

        public string Device { get; set; }

        /// <summary>
        /// Each access costs one DescribeTags call. The result is a new dictionary, so changes made
        /// to it are not sent to EC2.
        /// </summary>
        public IDictionary<string, string> Tags
        {
            get
            {
                var response = _server.AmazonClient.DescribeTags(new DescribeTagsRequest
                {
                    Filters = CreateFilters()
                });

                return response.Tags.ToDictionary(tag => tag.Key, tag => tag.Value);
            }
        }

        public int TotalSizeInGB { get; set; }

        /// <summary>
        /// A null value is stored as an empty string. The existence check runs first, then
        /// CreateTags writes the value and overwrites an existing key. The method returns true only
        /// when the key was absent before.
        /// </summary>
        public bool AddTag(string tagName, string tagValue)
        {
            if (string.IsNullOrEmpty(tagValue))
            {
                tagValue = string.Empty;
            }

            bool tagNameExist = Tags.Any(x => x.Key == tagName);

            _server.AmazonClient.CreateTags(new CreateTagsRequest
            {
                Resources = new List<string> { VolumeId },
                Tags = new List<Tag>
                {
                    new Tag
                    {
                        Key = tagName,
                        Value = tagValue
                    }
                }
            });

            return !tagNameExist;
        }

        public string FindTag(string tagName)
        {
            // A missing tag and a tag with an empty value both give an empty string.
            return Tags.ContainsKey(tagName) ? Tags[tagName] : string.Empty;
        }

        private List<Filter> CreateFilters()
        {
            return new List<Filter>
            {
                new Filter
                {
                    Name = "resource-id",
                    Values = new List<string> {VolumeId}
                }
            };
        }
    }
}
