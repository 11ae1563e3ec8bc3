/*
 * Zeroes the driver change log file in place on the virtual disks of a Linux volume. The override
 * turns each logical extent of the file, given as a volume byte offset and byte length, into
 * clusters, translates those into physical sector runs that may lie on several disks, and
 * overwrites every run with zeros inside a batch per disk. Batches are begun once per disk and all
 * ended in a finally block, even if a write throws. The private helpers map a block number to a
 * bit in a bitmap file, then through the file's extents to a disk sector and byte, and set that
 * bit by rewriting the sector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Virtualization
{
	public sealed class VirtualMachineBuilderLinux : VirtualMachineBuilderBase
	{
		#region Declarations

		/// <summary>
		/// Block size passed as the target unit when the 8192-unit change bitmap is translated for
		/// the bitmap helpers.
		/// </summary>
		private const uint BlockSnapBitmapBlockSize = 4 * 1024;

		#endregion

		public VirtualMachineBuilderLinux(IDiskReader diskReader, IVolumeReader volumeReader, IVirtualDiskWriter virtualDiskWriter, IWin32 win32, IVirtualMachine virtualMachine, CancellationToken cancellationToken) : base(diskReader, volumeReader, virtualDiskWriter, win32, virtualMachine, cancellationToken)
		{
		}

		protected override void UpdateDriverChangeLogFile(IVolumeMetadata volumeMetadata, IBitmap blocksToCopy, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents)
		{
			ZeroChangeBitmap(driverChangeLogFileLogicalExtents, volumeMetadata);
		}

		private void ZeroChangeBitmap(IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents, IVolumeMetadata volymeMetadata)
		{
			// One 8 MiB zero array serves every write, so each write covers at most that many
			// bytes; with 512-byte sectors that is 16384 sectors.
			var zeroBytes = new byte[8 * 1024 * 1024];
			List<IVirtualDisk> virtualDisks = new List<IVirtualDisk>();
			try
			{
				foreach (var driverChangeLogFileLogicalExtent in driverChangeLogFileLogicalExtents)
				{
					// Integer division drops any part of an extent that does not fill a whole
					// cluster.
					var driverChangeLogFileLogicalCluster = new ClusterExtent()
					{
						ClusterOffset = driverChangeLogFileLogicalExtent.Item1 / volymeMetadata.AllocationUnitSize,
						ClusterLength = driverChangeLogFileLogicalExtent.Item2 / volymeMetadata.AllocationUnitSize,
					};

					foreach (var diskSectorExtent in volymeMetadata.TranslateLogicalRangeToPhysical(driverChangeLogFileLogicalCluster.ClusterOffset, driverChangeLogFileLogicalCluster.ClusterLength))
					{
						// Single throws unless exactly one disk of the volume has the extent's
						// disk number.
						var disk = volymeMetadata.Disks.Single(d => d.Number == diskSectorExtent.DiskNumber);
						IVirtualDisk driverChangeLogFileVirtualDisk = DisksHandle.GetDisk(GetDiskNameForDisk(disk));
						// The list both stops a second BeginBatch on the same disk and records
						// which disks need EndBatch in the finally block.
						if (!virtualDisks.Contains(driverChangeLogFileVirtualDisk))
						{
							virtualDisks.Add(driverChangeLogFileVirtualDisk);
							driverChangeLogFileVirtualDisk.BeginBatch(VirtualDiskTarget.Both);
						}

						var driverChangeLogFileSectorSize = driverChangeLogFileVirtualDisk.SectorSize;
						// Converts the run from clusters to disk sectors: 3 clusters of 4096 bytes
						// on 512-byte sectors give 24 sectors.
						var remainingLogicalDiskSectorsLength = diskSectorExtent.LogicalClusterLength * volymeMetadata.AllocationUnitSize / driverChangeLogFileSectorSize;
						var physicalDiskSectorOffset = diskSectorExtent.PhysicalSectorOffset;

						using (var zeroBuffer = new AdHocBuffer<byte>(zeroBytes))
						{
							// Writes the run in chunks no larger than the zero buffer, moving the
							// sector offset forward by each chunk until the count reaches zero.
							while (remainingLogicalDiskSectorsLength > 0)
							{
								var physicalDiskSectorsLength = (ulong) (zeroBuffer.Length / driverChangeLogFileVirtualDisk.SectorSize);
								if (physicalDiskSectorsLength > remainingLogicalDiskSectorsLength)
								{
									physicalDiskSectorsLength = (uint) remainingLogicalDiskSectorsLength;
								}

								driverChangeLogFileVirtualDisk.Write(VirtualDiskTarget.Both, physicalDiskSectorOffset, physicalDiskSectorsLength, driverChangeLogFileSectorSize, zeroBuffer);

								remainingLogicalDiskSectorsLength -= physicalDiskSectorsLength;
								physicalDiskSectorOffset += physicalDiskSectorsLength;
							}
						}
					}

				}
			}
			finally
			{
				foreach (IVirtualDisk virtualDisk in virtualDisks)
				{
					virtualDisk.EndBatch();
				}
			}
		}
		
		private void UpdateBitmapWithPostprocessingChanges(IBitmap blocksToCopy, IVolumeMetadata volumeMetadata, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents)
		{
			var driverChangeLogFileVirtualDisk = GetVirtualDisksForVolume(volumeMetadata).First();
			// Per-block bitmap in the 4096-byte units used below; each set block gets one bit set
			// in the change log file.
			var blocksToCopyBitmapBlocks = blocksToCopy.TranslateUnits(8192, BlockSnapBitmapBlockSize);

			var driverChangeLogFileSectorSize = driverChangeLogFileVirtualDisk.SectorSize;
			var buf = new byte[driverChangeLogFileSectorSize];


			foreach (IndexLengthPair extents in blocksToCopyBitmapBlocks.EnumerateExtents(1024))
			{
				for (uint blockOffset = 0; blockOffset < extents.Length; blockOffset++)
				{
					// Block number becomes a byte index and bit index in the bitmap file; block 19
					// gives byte 2, bit 3.
					var blockBitmapFilePosition = BlockSnapBlockToBitmapFileOffset(extents.Index + blockOffset);

					// The bitmap byte is located in the volume through the file's extents, then as
					// a disk sector plus a byte index within that sector.
					var physicalDiskSectorBitmapOffset = VolumeOffsetToDiskSectorOffset(BitmapFileOffsetToVolumeOffset(blockBitmapFilePosition, driverChangeLogFileLogicalExtents), volumeMetadata, driverChangeLogFileSectorSize);
							
					using (var buffer = new AdHocBuffer<byte>(buf))
					{
						// Reading the whole sector and writing it back after setting one bit keeps
						// the other bits in that sector unchanged.
						driverChangeLogFileVirtualDisk.Read(VirtualDiskTarget.Both, physicalDiskSectorBitmapOffset.Item1, 1, driverChangeLogFileSectorSize, buffer);
						buffer.Block[physicalDiskSectorBitmapOffset.Item2] = SetBitInByte(buffer.Block[physicalDiskSectorBitmapOffset.Item2], blockBitmapFilePosition.Item2);
								
						driverChangeLogFileVirtualDisk.Write(VirtualDiskTarget.Both, physicalDiskSectorBitmapOffset.Item1, 1, driverChangeLogFileSectorSize, buffer);
					}
				}
			}

		}

		private static Tuple<ulong, ushort> VolumeOffsetToDiskSectorOffset(ulong volumeOffset, IVolumeMetadata volumeMetadata, ulong sectorSize)
		{
			// Sector of volume cluster 0 plus whole sectors of the offset: cluster 0 at sector
			// 2048, offset 1300, 512-byte sectors give sector 2050, byte 276.
			ulong diskSectorOffset = volumeMetadata.TranslateLogicalRangeToPhysical(0, 1).Single().PhysicalSectorOffset + volumeOffset / sectorSize;
			ulong offsetInSector = diskSectorOffset == 0 ? volumeOffset : volumeOffset % sectorSize;
			return new Tuple<ulong, ushort>(diskSectorOffset, (ushort) offsetInSector);
		}

		/// <summary>
		/// Extents are taken in file order as (volume byte offset, byte length); 0 is returned if
		/// the file offset lies past all of them.
		/// </summary>
		private static ulong BitmapFileOffsetToVolumeOffset(Tuple<ulong, byte> bitmapFileOffset, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents)
		{
			ulong volumeOffset = 0;

			ulong offsetInDriverChangeLogFileExtents = 0;
			foreach (var driverChangeLogFileLogicalExtent in driverChangeLogFileLogicalExtents)
			{
				// The running total is increased after the test, so the range checked starts
				// at the start of this extent.
				if (bitmapFileOffset.Item1 >= offsetInDriverChangeLogFileExtents && bitmapFileOffset.Item1 < offsetInDriverChangeLogFileExtents + driverChangeLogFileLogicalExtent.Item2)
				{
					// With extents (40960, 8192) and (102400, 4096), file offset 9000 falls in the
					// second extent and maps to 102400 + 808 = 103208.
					volumeOffset = driverChangeLogFileLogicalExtent.Item1 + (bitmapFileOffset.Item1 - offsetInDriverChangeLogFileExtents);
					break;
				}
				offsetInDriverChangeLogFileExtents += driverChangeLogFileLogicalExtent.Item2;
			}
			return volumeOffset;
		}

		private static Tuple<ulong, byte> BlockSnapBlockToBitmapFileOffset(ulong block)
		{
			// Eight blocks per bitmap byte; for blocks 0 to 7 both branches of the ternary give
			// the same bit number.
			ulong offsetInBitmapBlocks = block / 8;
			ulong offsetInBitmapBlock = offsetInBitmapBlocks == 0 ? block : block % 8;
			return new Tuple<ulong, byte>(offsetInBitmapBlocks, (byte) offsetInBitmapBlock);
		}

		private static byte SetBitInByte(byte value, byte bitNumber)
		{
			// Only sets the bit; bitNumber is 0 to 7 here, so the shift fits in a byte.
			return (byte)(value | (byte) (1 << bitNumber));
		}
	}
}
