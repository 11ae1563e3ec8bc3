/*
 * Builds a snapshot of the machine's fixed disks and their volumes from Win32 calls and adds them
 * to the base class's Disks and Volumes collections. The constructor calls Refresh, and
 * PerformRefresh does the work in a fixed order: it clears the old entries, lists volume GUID
 * names and disk names, and builds the disk list. It then builds the volume list, which reads
 * partitions from the disks already added, and may assign temporary drive letters around that
 * step. Last, it adds custom volumes, adjusts CSV volumes and initializes every volume and then
 * every disk, tracing the time of each stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Storage.Vds;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Storage.WinApiWrapper;
using Replay.Common.NativeWrapper.Metadata;
using Replay.Logging;
using FileSystemType = Microsoft.Storage.Vds.FileSystemType;
using NativeTypes = Replay.Common.Contracts.Win32Api.NativeTypes;
using PartitionStyle = Replay.Common.Contracts.Storage.PartitionStyle;

namespace Replay.Common.Implementation.Storage
{
	public class StorageMetadataWinApi : StorageMetadataBase
	{
		/// <summary>
		/// The collections are filled during construction, so the flags given here decide what the
		/// instance holds from the start.
		/// </summary>
		public StorageMetadataWinApi(IStorageService storageService, IWin32 win32, ITevoLibWrapper driverApi, IWmiWrapperFactory wmiWrapperFactory, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force=false, bool autoMount=false) : base(storageService, win32, driverApi, wmiWrapperFactory)
		{
			Refresh(includeReplayVirtualDisks, includeNonSnapableVolumes, force, autoMount);
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Eisa", Justification = "That`s correct")]
		protected override void PerformRefresh(bool force, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool autoMount)
		{
			var stopWatch = new Stopwatch();
		    stopWatch.Start();
			// Clearing first keeps a repeated refresh from adding the same disks and volumes
			// twice.
			ClearDiskAndVolumes();
		    stopWatch.Stop();
			_logger.Trace("Clear Disk And Volumes time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
			var volumesNames = this.CollectGuidVolumesNames();
		    stopWatch.Stop();
			_logger.Trace("Collect Volumes Names time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
            var disksNames = this.CollectDisksNames();
		    stopWatch.Stop();
			_logger.Trace("Collect Disks Names time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
            // Disks must be built before volumes: BuildVolumesList and GetVolumeIndex look up
            // partitions in Disks, so an empty list would skip the partition update and the
            // custom-volume check.
            this.BuildDisksList(disksNames);
		    stopWatch.Stop();
			_logger.Trace("Build Disks List time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
            // Holds the drive letters that AutoMountVolumes assigns, so that the finally block
            // removes them even if building the volume list throws.
            var mountedVolumes = new List<string>();
			try
			{
				if (autoMount)
				{
					this.AutoMountVolumes(volumesNames, mountedVolumes);
				}

			    this.BuildVolumesList(volumesNames, includeNonSnapableVolumes);
			}
			finally
			{
				if (autoMount)
				{
					this.UnmountVolumes(mountedVolumes);
				}
			}
		    stopWatch.Stop();
			_logger.Trace("Build Volumes List time: {0}", stopWatch.Elapsed);
            
            stopWatch.Restart();
			var hardDiskNames = DeviceConfiguration.EnumHarddiskVolumes();
			TryCollectCustomVolumes(hardDiskNames);
			_logger.Trace("Try collect custom volumes time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
			FixCsvVolumes();
		    stopWatch.Stop();
			_logger.Trace("Fix Csv Volumes time: {0}", stopWatch.Elapsed);

            stopWatch.Restart();
			InitalizeDisksAndVolumes();
		    stopWatch.Stop();
			_logger.Trace("Initialize Disks And Volumes time: {0}", stopWatch.Elapsed);
		}

		/// <summary>
		/// Gives a running index across all disks: the partition counts of the disks numbered below
		/// diskNumber are added up, then partitionNumber - 1. For example, if disk 0 has 3
		/// partitions and disk 1 has 2, partition 2 on disk 2 gets 3 + 2 + 2 - 1 = 6.
		/// </summary>
		protected override uint GetVolumeIndex(uint partitionNumber, uint diskNumber, IEnumerable<IDiskMetadata> diskMetadataCollection)
		{
			var beginPartition = 0;

			for (var i = 0; i < diskNumber; i++)
			{
				// A disk number missing from the collection, or one whose partitions throw
				// ArgumentOutOfRangeException, adds nothing to the count.
				try
				{
					var diskMetadata = diskMetadataCollection.FirstOrDefault(x => x.Number == i) as DiskMetadataWinApi;

					if (diskMetadata != null)
						beginPartition += diskMetadata.Partitions.Count();
				}
				catch (ArgumentOutOfRangeException)
				{
				}
			}

			return (uint)beginPartition + partitionNumber - 1;
		}

		/// <summary>
		/// Returns volume GUID paths of the form shown in AutoMountVolumes.
		/// </summary>
		IEnumerable<string> CollectGuidVolumesNames()
		{
		    return Win32.EnumVolumes();
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GetBasicVolumeGeneralInfo", Justification = "It's a debug message; I want actual method names in it")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
		void BuildVolumesList(IEnumerable<string> volumesNames, bool includeNonSnapableVolumes)
		{
			// Each volume passes these filters in order: readable info, fixed drive type, an
			// allowed file system, a known disk, mounted and not recovery or hibernation,
			// partition info present, and disk numbers present. Only then is it added.
			foreach (var volumeName in volumesNames)
			{
				BasicVolumeGeneralInfo basicVolumeGeneralInfo;
				// A failed query drops only this volume, and the loop goes on to the next one.
				try
				{
					basicVolumeGeneralInfo = GetBasicVolumeGeneralInfo(volumeName, Win32);
				}
				catch (Win32ApiFailedException ex)
				{
					_logger.TraceException(ex, "GetBasicVolumeGeneralInfo has thrown an exception. Just skip this volume '{0}'", volumeName);
					continue;
				}

				if (basicVolumeGeneralInfo.DriveType != NativeTypes.DriveType.DRIVE_FIXED)
				{
					// we consider volumes only of DRIVE_FIXED type
					continue;
				}


				var fileSystem = WinApiVolume.GetFileSystemType(basicVolumeGeneralInfo.VolumeGeneralInfo.FileSystemName);
				// NTFS, ReFS and CSVFS always pass. Any other file system passes only when
				// includeNonSnapableVolumes is true.
				if (
						fileSystem != FileSystemType.Ntfs &&
						fileSystem != FileSystemType.Refs &&
						fileSystem != FileSystemType.CsvFs
						)
				{
					// For latest replay releases we need to snap/protect only Ntfs volumes, hovewer we still can use 'includeNonSnapableVolumes' flag for some cases
					if (includeNonSnapableVolumes)
					{
						_logger.Debug(
							"Volume '{0}' has file system type '{1}' and 'Include Non-Ntfs Volumes' flag is true, so it will be added",
							volumeName,
							fileSystem);
					}
					else
					{
						_logger.Trace("Volume '{0}' has file system type {1} so it will be excluded", volumeName, fileSystem);
						continue;
					}
				}

				// WinApiVolume is a convenient Wrapper that will hide all the problems with collecting volume characteristics
				// We need to reveive expressive PartitionNumber so we will be able to properly match volumes with partitions
				var winApiVolume = new WinApiVolume(volumeName, Win32, basicVolumeGeneralInfo);
				 
				bool isCustomWinApiVolume = false;
				if (winApiVolume.DisksNumbers != null)
				{
					// Only the first disk number of the volume is used, so a volume that spans
					// several disks gets its partitions from its first disk alone.
					var diskMetadata = Disks.FirstOrDefault(x => x.Number == winApiVolume.DisksNumbers.FirstOrDefault()) as DiskMetadataWinApi;
					if (diskMetadata != null)
					{
						// WinApiVolume doesn't have information about partitions at all, so we need to get it from a cache
						// Here lies the step where we need GPT information from the parent disk to detect an GUEST_RECOVERY partition, idealy, Win32 API
						// should be able to get us this information, but it just doesn't.
						winApiVolume.UpdatePartitionInfo(diskMetadata.Partitions);

						isCustomWinApiVolume = IsCustomWinApiVolume(diskMetadata, winApiVolume);
					}
				}

				// In ReFS VolumePath is given in a form of '\\?\Volume{25c1925a-9b2d-4caf-a288-2bbe5f2b33bf}\' contrary to others,
				// which end without '\'. But it should be OK.
				if (!winApiVolume.IsMount || isCustomWinApiVolume)
				{
					continue;
				}

				var partitionInfoList = winApiVolume.PartitionInfo.Values.FirstOrDefault();
				if (partitionInfoList == null)
				{
					_logger.Warn("Cannot get partition infos for volume '{0}'. Just skip it...", volumeName);
					continue;
				}

				// The last match is the innermost partition: a logical drive follows the extended
				// partition that holds it, whose number is 0.
				var partitionInfo = partitionInfoList.LastOrDefault();
				if (partitionInfo == null)
				{
					_logger.Warn("Cannot get partition info for volume '{0}'. Just skip it...", volumeName);
					continue;
				}

				if (winApiVolume.DisksNumbers == null)
				{
					_logger.Warn("Cannot get disk numbers for volume '{0}'. Just skip it...", volumeName);
					continue;
				}

				
				// The index comes from the innermost partition's number and the volume's first
				// disk, using the same Disks list that was searched above.
				var volumeMetadata = new VolumeMetadataWinApi(
					winApiVolume,
					this,
					Win32,
					GetVolumeIndex(partitionInfo.PartitionNumber, winApiVolume.DisksNumbers.FirstOrDefault(), Disks)
				);
				
				AddVolume(volumeMetadata);
			}
		}

		/// <summary>
		/// Each volume without a mount point gets the first free letter from
		/// FindAvailableDriveLetter. When no letter is free, the volume stays unmounted and is
		/// later skipped by BuildVolumesList.
		/// </summary>
		void AutoMountVolumes(IEnumerable<string> volumeNames, ICollection<string> mountedVolumes)
		{
			foreach (var volumeName in volumeNames)
			{
				var volumeMountPoint = Win32.GetVolumeMountPoint(new VolumeName(volumeName));
					// This volume name is in form of '\\?\Volume{85197547-e9e8-11e5-9ab7-806e6f6e6963}\', we are ok to get mount point
				if (string.IsNullOrEmpty(volumeMountPoint))
				{
					var availableDriveLetter = FindAvailableDriveLetter();
					if (!string.IsNullOrEmpty(availableDriveLetter))
					{
						_logger.Debug(
							"Volume '{0}' does not have a mount point. Since XP/2003 do not support all kinds of operations with volumes " +
							"which do not have valid mount points we will assign letter '{1}' to it",
							volumeName,
							availableDriveLetter);
						Win32.SetVolumeMountPoint(volumeName, availableDriveLetter);
						// The letter root, such as "e:\", is recorded because
						// DeleteVolumeMountPoint in UnmountVolumes is called with that value.
						mountedVolumes.Add(availableDriveLetter);
					}
				}
			}
		}

		/// <summary>
		/// A removal failure is only traced, so the remaining letters are still removed.
		/// </summary>
		void UnmountVolumes(IEnumerable<string> mountedVolumes)
		{
			foreach (var volume in mountedVolumes)
			{
				if (!string.IsNullOrEmpty(volume))
				{
					_logger.Debug("Remove mount point '{0}'.", volume);
					try
					{
						Win32.DeleteVolumeMountPoint(volume);
					}
					catch (Win32ApiFailedException ex)
					{
						_logger.TraceException(ex, "Failed remove mount point '{0}'", volume);
					}
				}
			}
		}

		void BuildDisksList(IEnumerable<string> disksNames)
		{
			foreach (var diskName in disksNames)
			{
				var disk = new WinApiDisk(diskName, Win32);
				// Disks that report zero bytes per sector, or whose media type is not FixedMedia,
				// are left out.
				if (disk.BytesPerSector == 0 || disk.MediaType != NativeTypes.MediaType.FixedMedia)
					continue;

				AddDisk(new DiskMetadataWinApi(disk, this, Win32));
			}
		}

		/// <summary>
		/// Volumes are initialized before disks. The disk loop casts each entry to
		/// DiskMetadataWinApi, the type that BuildDisksList adds.
		/// </summary>
		void InitalizeDisksAndVolumes()
		{
			foreach (var volume in Volumes)
			{
				volume.Initialize();
			}

			foreach (DiskMetadataWinApi disk in Disks)
			{
				disk.Initialize();
			}
		}

		/// <summary>
		/// Checks only the first partition of the volume's first partition list. On GPT it compares
		/// the partition type with the recovery type; on MBR with the hibernation type. Any other
		/// partition style, or a missing partition, gives false.
		/// </summary>
		static bool IsCustomWinApiVolume(DiskMetadataWinApi diskMetadata, WinApiVolume winApiVolume)
		{
			List<PartitionInfo> partitions;
			dynamic firstPartition;
			switch (diskMetadata.PartitionStyle)
			{
				case PartitionStyle.Gpt:
					partitions = winApiVolume.PartitionInfo.Values.FirstOrDefault();
					if (partitions != null)
					{
						firstPartition = partitions.FirstOrDefault() as PartitionInfoGpt;
						if (firstPartition != null)
						{
							return firstPartition.PartitionType == GptPartitionType.PartitionRecovery;
						}
					}
					break;
				case PartitionStyle.Mbr:
					partitions = winApiVolume.PartitionInfo.Values.FirstOrDefault();
					if (partitions != null)
					{
						firstPartition = partitions.FirstOrDefault();
						if (firstPartition != null)
						{
							return firstPartition.PartitionType == NativeTypes.PartitionType.HIBERNATION;
						}
					}
					break;
			}

			return false;
		}

		/// <summary>
		/// Combines the general volume information and the drive type. Either Win32 call may throw
		/// Win32ApiFailedException, which BuildVolumesList catches.
		/// </summary>
		static BasicVolumeGeneralInfo GetBasicVolumeGeneralInfo(string name, IWin32 win32)
		{
			var basicVolumeGeneralInfo = new BasicVolumeGeneralInfo
			{
				VolumeGeneralInfo = win32.GetVolumeGeneralInformation(name),
				DriveType = win32.GetVolumeType(name)
			};
			return basicVolumeGeneralInfo;
		}

		/// <summary>
		/// Scans c through z, never a or b, and returns the first letter that does not start any
		/// current logical drive as a root path. For example, with C:\ and D:\ in use it returns
		/// "e:\". When all letters are taken it returns an empty string.
		/// </summary>
		static string FindAvailableDriveLetter()
		{
			var result = string.Empty;
			var existingLetters = Environment.GetLogicalDrives();
			for (var letter = 'c'; letter <= 'z'; letter++)
			{
				if (!existingLetters.Any(x => x.StartsWith(letter.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)))
				{
					result = letter + ":\\";
					break;
				}
			}
			return result;
		}

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
	}
}
