using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WindowsServices;
using Replay.Common.Contracts.Win32Api;
using Replay.Logging;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using Cloud.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Common.Implementation.VirtualDiskDriver
{
    /// <summary>
    /// Service for <see cref="VirtualDiskDriver"/>-based virtual disks.
    /// </summary>
    public class VirtualDiskDriverService : ConfigurableService<VirtualDiskDriverConfiguration>, IVirtualDiskDriverService
    {
        const string ServiceConfigurationName = "VirtualDiskDriverService";

        const string VDiskDriverName = "aavdisk";
        const string VStorDriverName = "aavstor";

        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        readonly IServiceControlManager _serviceControlManager;

        readonly ITevoLibWrapper _tevoLibWrapper;
        readonly IWin32 _win32;
        readonly IVolumeImageMountabilityValidator _volumeImageMountabilityValidator;

        public VirtualDiskDriverService(IServiceControlManager serviceControlManager,
            ITevoLibWrapper tevoLibWrapper,
            IWin32 win32,
            IVolumeImageMountabilityValidator volumeImageMountabilityValidator,
            IConfigurationService configurationService)
            : base(configurationService, ServiceConfigurationName, false)
        {
            _serviceControlManager = serviceControlManager;
            _tevoLibWrapper = tevoLibWrapper;
            _win32 = win32;
            _volumeImageMountabilityValidator = volumeImageMountabilityValidator;
        }

        /// <summary>
        /// Indicates if the Virtual Disk Driver is installed on the system and is ready for operation.
        /// </summary>
        public bool IsDriverInstalled
        {
            get { return IsDriverLoaded(); }
        }

        /// <summary>
        /// Turns mount options into the mount point string passed to the driver library.
        /// </summary>
        public static string GetMountPointForTevoLib(bool mountToDriveLetter, string driveLetter, string mountPoint)
        {
            string mountPointOut = null;
            //after addition of repair mounts, driveLetter may be empty, but mountToDriveLetter is true
            if (mountToDriveLetter)
            {
                // An empty letter with drive-letter mounting gives "*"; otherwise only the first
                // character is used, so "x" and "xyz" both give "X:\".
                mountPointOut = string.IsNullOrEmpty(driveLetter) ? "*" : driveLetter[0].ToString().ToUpperInvariant() + Path.VolumeSeparatorChar + Path.DirectorySeparatorChar;
            }
            else
            {
                mountPointOut = mountPoint;
            }
            return mountPointOut;
        }

        /// <summary>
        /// Gets the drive letters that are not in use on the local system.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Better to use as method")]
        public static IEnumerable<string> GetAvailableLocalDriveLetters()
        {
            // Returns letters as "X:" with no separator, because each drive name has its
            // separators removed before it is excluded.
            return Enumerable.Range('A', 26).Select(i => ((char)i).ToString() + Path.VolumeSeparatorChar).Except(DriveInfo.GetDrives().Select(s => s.Name.Replace(Path.DirectorySeparatorChar.ToString(), string.Empty)));
        }

        #region IVirtualDiskDriverService

        /// <summary>
        /// Volumes that fail to query are logged and left out, so the list can be shorter than the
        /// driver's volume list.
        /// </summary>
        public IEnumerable<IVirtualDiskDriverMount> GetMounts(bool useTimeout = false)
        {
            if (!IsDriverInstalled)
                throw new InvalidOperationException(VirtualDiskDriverLocalization.VirtualDiskDriverHasNotInstalledSoMountCannotEnum);

            var result = new List<IVirtualDiskDriverMount>();
            var volumes = _tevoLibWrapper.EnumerateVirtualDiskVolumes();
            foreach (var volume in volumes)
            {
                try
                {
                    var output = _tevoLibWrapper.QueryVirtualDiskVolume(volume);
                    // With useTimeout each mount gets the configuration, so reading its MountPoint
                    // may block up to the mount timeout.
                    result.Add(new VirtualDiskDriverMount(_tevoLibWrapper, _win32, output, useTimeout ? ReadConfiguration() : null));
                }
                catch (TevoLibraryErrorException ex)
                {
                    _logger.WarnException(ex, "Failed to query virtual volume {0}; skipping this volume", volume);
                }
            }
            return result;
        }

        /// <summary>
        /// Mounts an epoch number as a virtual disk volume.
        /// </summary>
        /// <param name="replayServerAddress">Replay Server IP address.</param>
        /// <param name="replayServerPortNumber">Replay Server port number.</param>
        /// <param name="volumeImageId">Volume image ID to mount.</param>
        /// <param name="epochNumber">Epoch number to mount.</param>
        /// <param name="startEpochNumber">Start epoch for the mount.</param>
        /// <param name="mountFlags">Mount flags.</param>
        /// <param name="driveLetter">
        /// Drive letter for the mount (for example 'X').  If this is specified as '*' then the volume will be mounted 
        /// without a drive letter.  If <paramref name="driveLetter"/> is null or empty and this is being used to perform 
        /// an auto-mount then the volume will be mounted with an automatically chosen drive letter.  If this is being 
        /// used for any other kind of mount then the mount will be done using a free path under 'C:\ReplayDynamicMounts'.
        /// </param>
        /// <param name="securityProvider">
        /// Security provider to use when logging onto remote shares; supported security providers are:
        /// "ssh" or null.
        /// </param>
        /// <param name="credential">
        /// Credentials used to access remote shares for the security provider.
        /// </param>
        /// <returns>New <see cref="IVirtualDiskDriverMount"/>.</returns>
        public IVirtualDiskDriverMount Mount(
            IPAddress replayServerAddress,
            ushort replayServerPortNumber,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential)
        {
            return MountInternal(
                replayServerAddress,
                replayServerPortNumber,
                volumeImageId,
                epochNumber,
                startEpochNumber,
                mountFlags,
                driveLetter,
                securityProvider,
                credential,
                false);
        }

        /// <summary>
        /// Mounts an epoch number as a virtual disk volume with a timeout for waiting for the mount point to appear.
        /// </summary>
        /// <param name="replayServerAddress">Replay Server IP address.</param>
        /// <param name="replayServerPortNumber">Replay Server port number.</param>
        /// <param name="volumeImageId">Volume image ID to mount.</param>
        /// <param name="epochNumber">Epoch number to mount.</param>
        /// <param name="startEpochNumber">Start epoch for the mount.</param>
        /// <param name="mountFlags">Mount flags.</param>
        /// <param name="driveLetter">
        /// Drive letter for the mount (for example 'X').  If this is specified as '*' then the volume will be mounted 
        /// without a drive letter.  If <paramref name="driveLetter"/> is null or empty and this is being used to perform 
        /// an auto-mount then the volume will be mounted with an automatically chosen drive letter.  If this is being 
        /// used for any other kind of mount then the mount will be done using a free path under 'C:\ReplayDynamicMounts'.
        /// </param>
        /// <param name="securityProvider">
        /// Security provider to use when logging onto remote shares; supported security providers are:
        /// "ssh" or null.
        /// </param>
        /// <param name="credential">
        /// Credentials used to access remote shares for the security provider.
        /// </param>
        /// <returns>New <see cref="IVirtualDiskDriverMount"/>.</returns>
        public IVirtualDiskDriverMount MountWithTimeout(
            IPAddress replayServerAddress,
            ushort replayServerPortNumber,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential)
        {
            return MountInternal(
                replayServerAddress,
                replayServerPortNumber,
                volumeImageId,
                epochNumber,
                startEpochNumber,
                mountFlags,
                driveLetter,
                securityProvider,
                credential,
                true);
        }

        /// <summary>
        /// Dismounts all Replay mounts.
        /// </summary>
        public void DismountAll()
        {
            _tevoLibWrapper.DismountAllVirtualDiskVolumes();
        }

        #endregion

        /// <summary>
        /// The configuration is read fresh on each timed mount, so nothing needs to be applied when
        /// it changes.
        /// </summary>
        protected override void ApplyConfiguration(VirtualDiskDriverConfiguration oldConfiguration, VirtualDiskDriverConfiguration newConfiguration)
        {
        }

        #region Private methods

        private IVirtualDiskDriverMount MountInternal(
            IPAddress replayServerAddress,
            ushort replayServerPortNumber,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential,
            bool useTimeout)
        {
            // Checking the driver also starts it, so this call can have the side effect of
            // starting the service.
            if (!IsDriverInstalled)
                throw new InvalidOperationException(VirtualDiskDriverLocalization.VirtualDiskDriverHasNotInstallSoMountImpossible);
            // A provider without credentials is rejected; credentials without a provider are
            // passed through unchecked.
            if (securityProvider != null && credential == null)
                throw new ArgumentNullException("credential", VirtualDiskDriverLocalization.IfSecurityProviderIsSpecifiedCredentialsMustBeSpecified);
            // Existing mounts are listed first so the validator can refuse a second writable mount
            // of the same image; the useTimeout flag only changes how those mounts later resolve
            // their mount points.
            if (!_volumeImageMountabilityValidator.Validate(volumeImageId, mountFlags, GetMounts(useTimeout)))
                throw new MultipleConcurrentWritableMountsException(VirtualDiskDriverLocalization.MultipleConcurrentWritableMountsOfSingleVolumeAreNotSupported);

            VolumeName volumeName;
            string mountPoint;
            // Packs the address bytes in memory order into a 32-bit value; only a four-byte
            // address fills it, and a longer one is truncated to its first four bytes.
            var address = BitConverter.ToUInt32(replayServerAddress.GetAddressBytes(), 0);
            var domain = credential?.Domain;
            var username = credential?.UserName;
            var password = credential?.Password;

            // The password is deliberately left out of this log entry.
            _logger.Debug("Performing mount:\n" +
                "- Replay Engine IP address: 0x{0:x}\n" +
                "- Replay Engine IP port:    0x{1:x}\n" +
                "- volume image ID:          {2}\n" +
                "- epoch number:             {3}\n" +
                "- start epoch number:       {4}\n" +
                "- mount flags:              {5}\n" +
                "- drive letter:             '{6}'\n" +
                "- security provider:        '{7}'\n" +
                "- domain:                   '{8}'\n" +
                "- username:                 '{9}'\n",
                address,
                replayServerPortNumber,
                volumeImageId,
                epochNumber,
                startEpochNumber,
                (ushort)mountFlags,
                driveLetter,
                securityProvider,
                domain,
                username);

            _tevoLibWrapper.MountReplay(
                address,
                replayServerPortNumber,
                volumeImageId,
                epochNumber,
                startEpochNumber,
                (ushort)mountFlags,
                driveLetter,
                securityProvider,
                domain,
                username,
                password,
                0, // future use params
                out volumeName,
                out mountPoint);

            // The driver is queried again after mounting so the returned mount has the same data
            // as one from GetMounts.
            var output = _tevoLibWrapper.QueryVirtualDiskVolume(volumeName);
            // The requested drive letter is kept as the estimated mount point, used when the Win32
            // lookup finds nothing.
            return new VirtualDiskDriverMount(_tevoLibWrapper, _win32, output, useTimeout ? ReadConfiguration() : null, driveLetter);
        }

        bool IsDriverLoaded()
        {
            return InitializeDriver();
        }

        /// <summary>
        /// Returns false only when the driver service does not exist; otherwise it starts the
        /// service and reports true.
        /// </summary>
        bool InitializeDriver()
        {
            using(var service = _serviceControlManager.OpenService(VDiskDriverName))
            { 
                if(service == null)
                {
                    _logger.Debug("Driver '{0}' is not present on the system", VDiskDriverName);
                    return false;
                }
                service.Start();
            }

            return true;
        }

        #endregion
    }
}
