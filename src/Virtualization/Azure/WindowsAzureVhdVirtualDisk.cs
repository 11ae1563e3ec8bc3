/*
 * Stores VHD virtual disks as page blobs in a single Azure blob container by supplying blob
 * operations to the VhdVirtualDisk base: existence checks, deletion, stream creation and naming of
 * snapshot and metadata blobs. Every path the base hands in is used as a blob name in the
 * container given at construction, and CreateDiskInstance passes that same container to each disk
 * it creates. Disk capacities are rounded up to whole megabytes. The custom metadata is serialized
 * to memory, padded with spaces to a whole number of 512-byte pages, then uploaded as a page blob
 * of exactly that length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DiscUtils.Vhd;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.Azure
{
    /// <summary>
    /// Represents a VHD-based virtual disk stored in the Azure.
    /// </summary>
    public sealed class WindowsAzureVhdVirtualDisk : VhdVirtualDisk
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const byte SpaceSymbol = 0x20; // ' ' symbol in ASCII

        // Azure specifics
        private const ulong MaxVhdSize = 1023UL * 1024 * 1024 * 1024; // 1023 GB (the multipliers are 1024, NOT 1000)
        /// <summary>
        /// Page size used to pad the metadata blob; it must stay a power of two because the padding
        /// rounds with a bit mask.
        /// </summary>
        private const long MicrosoftAzureBlobPageSize = 512L;
        /// <summary>
        /// Power of two, so AdjustSizeToWholeNumberOfMegabytes can round up by masking off the low
        /// 20 bits.
        /// </summary>
        private const ulong OneMegabyte = 1024 * 1024; // MBytes!

        private readonly CloudBlobContainer _blobContainer;

        internal WindowsAzureVhdVirtualDisk(CloudBlobContainer blobContainer, Guid id = new Guid())
            : base(id)
        {
            _blobContainer = blobContainer;
        }

        internal WindowsAzureVhdVirtualDisk(CloudBlobContainer blobContainer, Disk underlyingVhdDisk, IEnumerable<string> layers, Guid id = new Guid())
            : base(underlyingVhdDisk, layers, id)
        {
            _blobContainer = blobContainer;
        }

        protected override ulong MaxDiskSizeInBytes { get { return MaxVhdSize; } }

        protected override void DeleteIfExists(string diskPath)
        {
            var blob = _blobContainer.GetPageBlobReference(diskPath);
            if (blob.Exists())
            {
                blob.Delete();
            }
        }

        protected override Stream CreateDiskFileStream(string diskPath, bool readOnly, ulong? size = null)
        {
            // Metadata paths (containing CustomMetadataSuffix) and names already ending in
            // VhdExtension, compared case-insensitively, are kept as they are; any other name gets
            // VhdExtension appended, so the disk and its blob share one name.
            string pagePath = diskPath.Contains(CustomMetadataSuffix) ?
                diskPath :
                diskPath.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase) ?
                    diskPath :
                    diskPath + VhdExtension;

            // Without a size the stream wraps the blob reference alone; with a size that value is
            // passed on as the stream length.
            return !size.HasValue
                ? new WindowsAzureCloudPageBlobStream(_blobContainer.GetPageBlobReference(pagePath))
                : new WindowsAzureCloudPageBlobStream(_blobContainer.GetPageBlobReference(pagePath), (long)size.Value);
        }

        protected override bool FileExists(string filePath)
        {
            return _blobContainer.GetPageBlobReference(filePath).Exists();
        }

        /// <summary>
        /// Files are blobs here, so deleting a file is a blob delete, and a missing blob is
        /// ignored.
        /// </summary>
        protected override void DeleteFile(string fileName)
        {
            DeleteIfExists(fileName);
        }

        protected override VhdVirtualDisk CreateDiskInstance(Disk internalDisk, IList<string> layers)
        {
            return new WindowsAzureVhdVirtualDisk(_blobContainer, internalDisk, layers);
        }

        protected override ulong AdjustSizeToWholeNumberOfMegabytes(ulong capacity)
        {
            ulong oldCapacity = capacity;
            // Adds one megabyte less a byte, then clears the low bits; e.g. 1,500,000 + 1,048,575
            // = 2,548,575, masked down to 2,097,152 (2 MB), while an exact multiple such as
            // 2,097,152 stays unchanged.
            capacity = (capacity + OneMegabyte - 1) & ~(OneMegabyte - 1);

            if (oldCapacity != capacity)
            {
                _logger.Debug("For Azure export we have to adjust the size to be a whole number of megabytes. Initial: {0}, new: {1} bytes", oldCapacity, capacity);
            }

            return capacity;
        }

        protected override string GetSnapshotDiskPath(string baseFileName)
        {
            // E.g. "disks/vm1.vhd" becomes "disks/vm1-snapshot.vhd", kept in the same virtual
            // folder as the disk.
            return GetPathWithoutExtension(baseFileName) + "-snapshot.vhd";
        }

        protected override string GetCustomMetadataPath(string baseFileName)
        {
            return GetPathWithoutExtension(baseFileName) + "-custommetadata.xml";
        }

        protected override void WriteCustomMetadataToStorage(string path, VhdCustomMetadata metadata)
        {
            // Write custom metadata to memory stream
            var serializer = new DataContractSerializer(metadata.GetType());

            using (var metadataStream = new MemoryStream())
            {
                serializer.WriteObject(metadataStream, metadata);

                // The target is required to be a whole number of blob pages
                long streamLength = metadataStream.Length;

                // Rounds up to the next page boundary; e.g. 1000 bytes: 1000 + 511 = 1511, masked
                // to 1024, and 1024 stays 1024.
                long paddedLength = (streamLength + MicrosoftAzureBlobPageSize - 1) & ~(MicrosoftAzureBlobPageSize - 1);

                // Spaces fill the gap after the serialized content; in the 1000-byte example 24
                // spaces are added.
                var spaces = Enumerable.Repeat(SpaceSymbol, (int)(paddedLength - metadataStream.Length)).ToArray();

                metadataStream.Write(spaces, 0, spaces.Length);

                // Upload data to the storage
                using (var stream = new WindowsAzureCloudPageBlobStream(_blobContainer.GetPageBlobReference(path), metadataStream.Length))
                {
                    metadataStream.Position = 0;
                    // WriteTo copies the whole buffer, padding included, into a page blob stream
                    // created with exactly that padded length.
                    metadataStream.WriteTo(stream);
                }
            }
        }

        private static string GetPathWithoutExtension(string path)
        {
            // Keeps everything up to and including the last '/' and drops the extension, so
            // "disks/vm1.vhd" gives "disks/vm1"; a slash at index 0 fails the idx > 0 test, so
            // "/vm1.vhd" gives "vm1".
            var idx = path.LastIndexOf("/", StringComparison.Ordinal);
            return (idx > 0 ? path.Substring(0, idx + 1) : String.Empty) + Path.GetFileNameWithoutExtension(path);
        }
    }
}
