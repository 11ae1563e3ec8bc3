/*
 * Prepares a volume offline: driver metadata, boot and storage settings, and agent registry
 * settings. Driver-related calls pick an offline driver volume by file system type and forward to
 * it: the FAT handler for FAT32 and exFAT, the filter-driver handler otherwise. UpdateMetadataFile
 * marks the volume clean and deactivated as secondary, cleans the failover file and moves the
 * epoch forward, in that order. Boot and registry adjustments go to the native P2V wrapper. Agent
 * settings are written into an offline registry hive through a writer chosen from the OS family
 * and processor architecture.
 */
using Microsoft.Win32;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.OfflineRegistry;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.NativeWrapper.P2V;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Replay.Common.Implementation.Virtualization
{
    public class P2VPostprocessor : IP2VPostprocessor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Amount added to the highest logged epoch to form the new epoch.
        /// </summary>
        private const uint NewEpochOffset = 100;

        /// <summary>
        /// Shared with the driver-volume handlers built by CreateOfflineDriverVolume.
        /// </summary>
        private readonly IWin32 _win32;
        private readonly ITevoLibWrapper _tevoLibWrapper;

        /// <summary>
        /// Creates a registry writer for a given major/minor version pair.
        /// </summary>
        private readonly IOfflineRegistryWriterFactory _offlineRegistryWriterFactory;

        public P2VPostprocessor(
            IWin32 win32,
            ITevoLibWrapper tevoLibWrapper,
            IOfflineRegistryWriterFactory offlineRegistryWriterFactory)
        {
            _win32 = win32;
            _offlineRegistryWriterFactory = offlineRegistryWriterFactory;
            _tevoLibWrapper = tevoLibWrapper;
        }

        #region IP2VPostprocessor

        public void CreateLogFileForPostProcessingChangesInOfflineVolume(
            Guid tevoGuid,
            string mountPoint,
            FileSystemType fileSystemType)
        {
            // A new handler is created on every call; nothing is cached between calls.
            IOfflineDriverVolume offlineDriverVolume = CreateOfflineDriverVolume(mountPoint, tevoGuid, fileSystemType);

            offlineDriverVolume.CreateLogFileForPostProcessingChanges();
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "restoredEpochNumber", Justification = "Seriously?")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "highestEpochNumber", Justification = "Seriously?")]
        public void UpdateMetadataFile(
            string mountPoint,
            Guid driverId,
            FileSystemType fileSystemType,
            uint restoredEpochNumber,
            uint highestEpochNumber)
        {
            IOfflineDriverVolume offlineDriverVolume = CreateOfflineDriverVolume(mountPoint, driverId, fileSystemType);

            // Existing flags are kept and only Clean and DeactivatedAsSecondary are added, so an
            // Enabled bit that is already set survives.
            var flags = offlineDriverVolume.GetFlags();
            _logger.Debug("Existing flags for volume are {0}", flags);

            flags |= (uint)(P2VVolumeFlags.Clean | P2VVolumeFlags.DeactivatedAsSecondary);
            _logger.Debug("Setting flags for volume to {0}", flags);
            offlineDriverVolume.SetFlags(flags);

            // clean the failover file
            _logger.Debug("Cleaning failover file");
            // Runs before the epoch change; on FAT volumes this call does nothing.
            offlineDriverVolume.SetFailoverFileClean();

            // Force a new epoch with a 100 epochs after the last data found in the log file.
            // This ensures that any dangling log files are discarded (replication restart should force epoch driven log file rotation)

            if (highestEpochNumber > uint.MaxValue - 100)
            {
                // Above uint.MaxValue - 100, i.e. 4294967195, adding the offset would wrap; for
                // example 4294967200 is clamped to 4294967295 instead.
                _logger.Error("highestEpochNumber = {0}, adding 100 will result in overflow, setting to {1}", highestEpochNumber, uint.MaxValue);
                highestEpochNumber = uint.MaxValue;
            }
            else
            {
                // Normal case: a highest epoch of 500 becomes 600.
                highestEpochNumber += NewEpochOffset;
            }

            _logger.Debug("Setting new epoch to {0}", highestEpochNumber);
            // The restored epoch is passed as the previous epoch alongside the new one.
            offlineDriverVolume.SetEpoch(highestEpochNumber, restoredEpochNumber);

        }

        public ICollection<ClusterExtent> GetLogFileAllocatedClustersInOfflineVolume(Guid tevoGuid, string mountPoint, FileSystemType fileSystemType)
        {
            IOfflineDriverVolume offlineDriverVolume = CreateOfflineDriverVolume(mountPoint, tevoGuid, fileSystemType);

            // Only the filter-driver handler reads real extents; the FAT handler returns an empty
            // collection.
            return offlineDriverVolume.GetLogFileAllocatedClusters();
        }

        public void InstallVirtualIdeDriver(string mountPoint, string operatingSystemPath)
        {
            P2V.InstallVirtualIdeDriver(mountPoint, operatingSystemPath);
        }

        public void InstallVirtualScsiDriver(string mountPoint, string operatingSystemPath, OperatingSystemFamily operatingSystemFamily, bool is64Bit, StorageBusType busType)
        {
            P2V.InstallVirtualScsiDriver(mountPoint, operatingSystemPath, operatingSystemFamily, is64Bit, busType);
        }

        public void InstallNetworkRunOnce(string mountPoint, AgentMetadata metadata)
        {
            _logger.Warn("Generation of network run-once script is not implemented yet");
        }

        public void SetHaltOnBlueScreen(string mountPoint, string operatingSystemPath)
        {
            P2V.SetHaltOnBlueScreen(mountPoint, operatingSystemPath);
        }

        public void SetSanPolicyOnlineAll(string mountPoint, string operatingSystemPath)
        {
            P2V.SetSanPolicyOnlineAll(mountPoint, operatingSystemPath);
        }

        public void CleanupDisksInRegistry(string mountPoint, string operatingSystemPath)
        {
            P2V.CleanupDisksInRegistry(mountPoint, operatingSystemPath);
        }

        public void WriteRestoredAgentRegistrySettings(string mountPoint, string registryKeyPath, string registryHivePath, string objectName, object instance, OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
        {
            // If the file is not legacy, we need the version of the registry file to get it's root view.
            uint versionMajor;
            uint versionMinor;
            GetSystemVersionFromSystemFamily(operatingSystemFamily, processorArchitecture, out versionMajor, out versionMinor);

            // The writer is chosen by OS version, so an unsupported family throws before anything
            // is written.
            IOfflineRegistryWriter writer = _offlineRegistryWriterFactory.Create(versionMajor, versionMinor);

            // registryHivePath is combined under the mount point; Path.Combine returns
            // registryHivePath unchanged if it is rooted.
            var registryHiveFilePath = Path.Combine(mountPoint, registryHivePath);

            writer.WriteObject(registryHiveFilePath, registryKeyPath, objectName, instance);
        }

        /// <summary>
        /// Maps an OS family, and for WindowsXP also the architecture, to the major/minor version
        /// pair used to pick the registry writer.
        /// </summary>
        private static void GetSystemVersionFromSystemFamily(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture, out uint majorVersion, out uint minorVersion)
        {
            majorVersion = 0;
            minorVersion = 0;
            switch (operatingSystemFamily)
            {
                case OperatingSystemFamily.WindowsXP:
                    majorVersion = 5;
                    // For WindowsXP the minor version depends on architecture: x86 gives 5.1, x64
                    // gives 5.2, and any other architecture leaves it at 5.0.
                    switch (processorArchitecture)
                    {
                        case ProcessorArchitecture.x86:
                            minorVersion = 1;
                            break;
                      
                        case ProcessorArchitecture.x64:
                            minorVersion = 2;
                            break;
                    }
                    break;
                // These two families share 5.2 regardless of architecture.
                case OperatingSystemFamily.WindowsXPx64:
                case OperatingSystemFamily.WindowsServer2003:
                    majorVersion = 5;
                    minorVersion = 2;
                    break;
               
                case OperatingSystemFamily.WindowsVista:
                case OperatingSystemFamily.WindowsServer2008:
                    majorVersion = 6;
                    minorVersion = 0;
                    break;

                case OperatingSystemFamily.Windows7:
                case OperatingSystemFamily.WindowsServer2008R2:
                    majorVersion = 6;
                    minorVersion = 1;
                    break;

                case OperatingSystemFamily.Windows8:
                case OperatingSystemFamily.WindowsServer2012:
                case OperatingSystemFamily.WindowsServer2012R2:
                case OperatingSystemFamily.Windows10:
                case OperatingSystemFamily.WindowsServer2016:
                case OperatingSystemFamily.WindowsServer2019:
                    // Every family from Windows8 onward maps to 6.1, the same pair as Windows7.
                    majorVersion = 6;
                    // This is the same as previous versions so we don't need to do anything.
                    minorVersion = 1;
                    break;
                default:
                    // Any family not listed, including an undefined enum value, throws
                    // NotSupportedException with the family in the localized message.
                    throw new NotSupportedException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ThisOSyIsNotSup, operatingSystemFamily));
            }
        }

        #endregion

        #region private methods

        private IOfflineDriverVolume CreateOfflineDriverVolume(string mountPoint, Guid tevoGuid, FileSystemType fileSystemType)
        {
            // here we open the driver on a volume directly since we are in full offline mode
            if (fileSystemType == Contracts.Storage.FileSystemType.Fat32 ||
                fileSystemType == Contracts.Storage.FileSystemType.ExFat)
            {
                // FAT32 and exFAT get the FAT handler, built with a null storage service; every
                // other file system type gets the filter-driver handler keyed by the driver guid.
                return new OfflineDriverVolumeFat(mountPoint, _win32, null);
            }
            else
            {
                return new OfflineDriverVolumeFsFlt(mountPoint, tevoGuid, _tevoLibWrapper, _win32);
            }
        }
        #endregion
    }
}
