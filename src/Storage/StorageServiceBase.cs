/*
 * Base class for storage services that open volumes and disks through an injected Win32 wrapper,
 * leaving metadata building to subclasses. GetMetadata logs and then delegates to the abstract
 * CreateStorageMetadata. OpenDisk opens a read handle and wraps it in a Disk. GetVolumeDisplayName
 * falls back from mount point, to display name, to GUID name. Disposal follows the standard
 * dispose pattern through a virtual Dispose(bool) hook, which does nothing in this class.
 */
using System;
using System.Management;
using System.ServiceProcess;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Logging;

namespace Replay.Common.Implementation.Storage
{
    public abstract class StorageServiceBase:IStorageService, IDisposable
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        #region Constructor
        ///<summary>
        ///Performs cleanup of all resources.
        ///</summary>
        ~StorageServiceBase()
        {
            // The finalizer passes false so that overrides of Dispose(bool) can skip managed
            // objects that may already have been finalized.
            Dispose(false);
        }

        ///<summary>
        ///Creates a new StorageServiceBase instance
        ///</summary>
        protected StorageServiceBase(IWin32 win32, ITevoLibWrapper driverApi)
        {
            Win32 = win32;
            DriverApi = driverApi;
        }

        #endregion

        #region Properties
        protected IWin32 Win32 { get; private set; }

        protected ITevoLibWrapper DriverApi { get; set; }
        #endregion

        #region IStorageMetadata

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after an explicit dispose stops Dispose(bool) from running
            // a second time from the finalizer.
            GC.SuppressFinalize(this);
        }

        #endregion

        public IStorageMetadata GetMetadata(bool includeReplayVirtualDisks = false, bool includeNonSnapableVolumes = false, bool force = false, bool autoMount = false)
        {
            _logger.Trace("Getting metadata");
            var metadata = CreateStorageMetadata(includeReplayVirtualDisks, includeNonSnapableVolumes, force, autoMount);
            return metadata;
        }

        public virtual IVolume OpenVolume(VolumeName name)
        {
            var volume = new Volume(Win32, name.GuidName);
            return volume;
        }

        public virtual IDisk OpenDisk(IDiskMetadata diskMetadata)
        {
            _logger.Trace("Opening disk '{0}'", diskMetadata.Name);
            var reader = Win32.OpenFileForRead(diskMetadata.Name, true);
            // If the Disk constructor throws, no Disk holds the reader, so it is disposed here
            // before the exception is rethrown.
            try
            {
                return new Disk(reader);
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        public virtual string GetVolumeDisplayName(VolumeName name)
        {
            // An empty mount point falls through to the display name and then to the GUID name.
            // This includes the empty string returned when the Win32 lookup fails.
            var mountPoint = GetVolumePrimaryMountPoint(name);

            if (!string.IsNullOrEmpty(mountPoint))
            {
                return mountPoint;
            }

            if (!string.IsNullOrEmpty(name.DisplayName))
            {
                return name.DisplayName;
            }

            return name.GuidName;
        }

        public virtual string GetVolumePrimaryMountPoint(VolumeName name)
        {
            try
            {
                return Win32.GetVolumeMountPoint(name);
            }
            catch (Win32ApiFailedException e)
            {
                _logger.TraceException(e, "Failed to get mount point for volume '{0}", name);
                return string.Empty;
            }
        }

        protected abstract IStorageMetadata CreateStorageMetadata(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force, bool autoMount);
        #endregion

        #region Suppport Methods
        /// <summary>
        /// Empty hook: disposing is true when called from Dispose() and false when called from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
