namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;

    /// <summary>represents a disk attached to a virtual machine.</summary>
    public class EsxVirtualMachineDisk
    {
        /// <summary>Initializes a new instance of the <see cref="EsxVirtualMachineDisk"/> class.
        /// </summary>
        /// <remarks>this default constructor is necessary for serialization.</remarks>
        public EsxVirtualMachineDisk()
        { }

        /// <summary>Initializes a new instance of the <see cref="EsxVirtualMachineDisk"/>
        /// class.</summary>
        /// <param name="basePath">the base path.</param>
        /// <param name="snapPath">the snapshot path.</param>
        /// <param name="bytes">the number of bytes in the backing files.</param>
        /// <param name="parseDiskNumber">indicates if the backing file name includes the disk
        /// number.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "don't want construction to fail...")]
        public EsxVirtualMachineDisk(string basePath, string snapPath, ulong bytes, bool parseDiskNumber = true)
        {
            // The base path must not be null, or this line throws. Without a '/', LastIndexOf
            // returns -1, so the whole path becomes the file name.
            string fileName = basePath.Substring(basePath.LastIndexOf('/') + 1);
            string diskName = Path.GetFileNameWithoutExtension(fileName);
            this.BaseDiskPath = basePath;
            this.SnapshotDiskPath = snapPath;
            this.SizeBytes = bytes;
            this.DiskName = diskName;
            // The path must start with a bracketed datastore, e.g. "[ds1] vm/vm.vmdk" gives "ds1".
            // Without a ']' the length is -2 and Substring throws.
            this.DataStoreName = basePath.Substring(1, basePath.IndexOf("]", StringComparison.OrdinalIgnoreCase) - 1);

            if (parseDiskNumber)
            {
                // Skips the first four characters of the disk name, e.g. "disk12" gives 12. Names
                // shorter than four characters, or non-numeric or negative remainders, throw, so
                // pass false when names don't follow this form.
                uint num = uint.Parse(diskName.Substring(4), NumberStyles.Any, CultureInfo.InvariantCulture);
                this.DiskNumber = num;
            }
        }

        /// <summary>Gets or sets the parent of this instance.</summary>
        public EsxVirtualMachineDisk Parent { get; set; }

        /// <summary>Gets or sets the name of this instance.</summary>
        public string DiskName { get; set; }

        /// <summary>Gets or sets the base path of this instance.</summary>
        public string BaseDiskPath { get; set; }

        /// <summary>Gets or sets the snapshot disk path of this instance.</summary>
        public string SnapshotDiskPath { get; set; }

        /// <summary>Gets or sets the disk size (in bytes) of this instance.</summary>
        public ulong SizeBytes { get; set; }

        /// <summary>Gets or sets the number of this instance.</summary>
        public uint DiskNumber { get; set; }

        /// <summary>Gets or sets the datastore of this instance.</summary>
        public string DataStoreName { get; set; }
    }
}
