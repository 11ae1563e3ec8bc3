namespace Replay.Common.Implementation.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Logging;

    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.TevoLib;
    using Replay.Common.Contracts.Win32Api;

    public abstract class VolumeMetadataBase : IVolumeMetadata
    {
        #region Static Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWin32 _win32;
        private readonly Lazy<ulong> _lazyRawPartitionTotalSize;
        #endregion

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="tevo", Justification="This is the correct spellling")]
        protected VolumeMetadataBase(IWin32 win32)
        {
            this._win32 = win32;
            this._lazyRawPartitionTotalSize = new Lazy<ulong>(this.GetRawPartitionTotalSize);
        }

        #region Public Properties

        public abstract VolumeName Name { get; }

        public abstract string DeviceName { get; }

        public abstract long SerialNumber { get; }

        public abstract string PrimaryMountPoint { get; }

        public abstract IEnumerable<string> AccessPaths { get; }

        public abstract string Label { get; }

        public abstract string DisplayName { get; }

        public abstract ulong Capacity { get; }

        public abstract ulong FreeSpace { get; }

        public abstract ulong AllocationUnitSize { get; }
        
        public virtual ulong RawPartitionTotalSize
        {
            get
            {
                return this._lazyRawPartitionTotalSize.Value;
            }
        }

        public virtual uint VolumeIndex
        {
            get
            {
                return 0;
            }
        }

        public abstract FileSystemType FileSystem { get; }

        public abstract bool IsBoot { get; }
        
        public abstract bool IsSystem { get; }

        public abstract bool IsSimple { get; }

        public virtual bool IsNotSuitableForVss
        {
            get
            {
                return false;
            }
        }

        public abstract bool IsReadOnly { get; }
        
        public abstract ICollection<IDiskMetadata> Disks { get; }

        public virtual bool HasBootIndicator
        {
            get
            {
                return IsSystem;
            }
        }
        public abstract IVolumeDiskExtents DiskExtents { get; }
#endregion

        protected IWin32 Win32
        {
            get
            {
                return this._win32;
            }
        }

        #region Public Methods and Operators

        public virtual void Initialize()
        {
            // do nothing by default
        }

        public abstract ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(
            ulong clusterOffset, 
            ulong clusterLength);

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "A method is fine")]
        protected virtual ulong GetRawPartitionTotalSize()
        {
            using (var fileHandle = this._win32.OpenVolume(this.Name))
            {
                try
                {
                    ulong totalSize = this._win32.GetPartitionSize(fileHandle);

                    _logger.Trace("Got raw partition size 0x{0:x} bytes for volume '{1}'", totalSize, DisplayName);

                    return totalSize;
                }
                catch (Exception e)
                {
                    if (e is TevoLibraryErrorException || e is NullReferenceException)
                    {
                        _logger.TraceException(e, "Failed to get raw partition size from TEVO library for volume '{0}'; assuming size is equal to file system size plus one cluster", this.DisplayName);
                        ulong totalSizeInBytes = this.Capacity + this.AllocationUnitSize;
                        
                        _logger.Trace("Got raw partition size 0x{0:x} bytes for volume '{1}'", totalSizeInBytes, DisplayName);
                        return totalSizeInBytes;
                    }

                    throw;
                }
            }
        }
        #endregion
    }
}
