/*
 * Writes the set of changed 8192-byte units into the driver change log file on the volume's first
 * virtual disk. Each extent of blocksToCopy becomes an AaVolRecord holding a byte offset and byte
 * length, marshalled one after another into a payload rounded up to whole sectors. The payload is
 * then zero-padded to the byte size of the file's mapped clusters and written slice by slice
 * across those physical extents in file order. Only the first physical mapping of each logical
 * extent is kept, and the method throws if the payload cannot fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization
{
	public sealed class VirtualMachineBuilderWindows : VirtualMachineBuilderBase
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public VirtualMachineBuilderWindows(IDiskReader diskReader, IVolumeReader volumeReader, IVirtualDiskWriter virtualDiskWriter, IWin32 win32, IVirtualMachine virtualMachine, CancellationToken cancellationToken) : base(diskReader, volumeReader, virtualDiskWriter, win32, virtualMachine, cancellationToken)
		{
		}

		protected override void UpdateDriverChangeLogFile(IVolumeMetadata volumeMetadata, IBitmap blocksToCopy, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents)
		{
			var driverChangeLogFileVirtualDisk = GetVirtualDisksForVolume(volumeMetadata).First();

			ulong sectorSize = driverChangeLogFileVirtualDisk.SectorSize;
			var offlineLogRecords = blocksToCopy.EnumerateExtents();

			int currentRecordOffset = 0;
			// Each record is counted as two 64-bit values, 16 bytes.
			int dataSize = offlineLogRecords.Count() * 2 * sizeof (ulong);

			// Rounds up to whole sectors: 5 records are 80 bytes, which becomes 512 with 512-byte
			// sectors.
			int dataSizeAligned = (dataSize + (int) sectorSize - 1) / (int) sectorSize * (int) sectorSize;

			byte[] payload = new byte[dataSizeAligned];

			if (dataSize > 0)
			{
				int recordLength = Marshal.SizeOf(typeof (AaVolRecord));

				// One unmanaged scratch block is reused for every record and freed in the finally
				// block.
				IntPtr aaVolRecordPtr = Marshal.AllocHGlobal(recordLength);

				try
				{
					foreach (IndexLengthPair aaVolRecord in offlineLogRecords)
					{
						// Extent units are 8192 bytes: index 3, length 2 becomes offset 24576,
						// length 16384.
						ulong offset = aaVolRecord.Index * 8192;
						ulong length = aaVolRecord.Length * 8192;

						var aaVolRecordIntermediate = new AaVolRecord() {Offset = offset, Length = length};
				
						try
						{
							Marshal.StructureToPtr(aaVolRecordIntermediate, aaVolRecordPtr, true);

							Marshal.Copy(aaVolRecordPtr, payload, currentRecordOffset, recordLength);
						}
						catch (Exception e)
						{
							_logger.ErrorException(e, "Error writing post-processing changes to offline log file");
							throw;
						}

						currentRecordOffset += recordLength;
					}
				}
				finally
				{
					Marshal.FreeHGlobal(aaVolRecordPtr);
				}
			}

			// Rejecting clusters smaller than a sector keeps the per-mapping writes below in whole
			// sectors.
			if (volumeMetadata.AllocationUnitSize < sectorSize)
			{
				throw new InvalidOperationException(Localization.Base.Contracts.SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VolumeClusterSizeIsLessThanDiskSectorSize, volumeMetadata.AllocationUnitSize, sectorSize));
			}

			List<LogicalToPhysicalMapping> physicalMappings = new List<LogicalToPhysicalMapping>();
			foreach (var driverChangeLogFileLogicalExtent in driverChangeLogFileLogicalExtents)
			{
				var driverChangeLogFileLogicalExtentClusters = new ClusterExtent()
				{
					ClusterOffset = driverChangeLogFileLogicalExtent.Item1 / volumeMetadata.AllocationUnitSize,
					ClusterLength = driverChangeLogFileLogicalExtent.Item2 / volumeMetadata.AllocationUnitSize,
				};

				var mappings = volumeMetadata.TranslateLogicalRangeToPhysical(driverChangeLogFileLogicalExtentClusters.ClusterOffset, driverChangeLogFileLogicalExtentClusters.ClusterLength);
				if (mappings.Count > 1)
				{
					_logger.Warn("Volume '{0}' logical extent offset '{1}' length '{2}' was mapped to '{3}' physical extents on different disks. Will use the first one", volumeMetadata.Name, driverChangeLogFileLogicalExtentClusters.ClusterOffset, driverChangeLogFileLogicalExtentClusters.ClusterLength, mappings.Count);
				}
				
				// Only the first mapping of each logical extent is kept and written.
				var physicalMapping = mappings.First();
				
				physicalMappings.Add(physicalMapping);
			}

			// Total bytes available across the kept mappings; the aligned payload must fit in it.
			long physicalBufferLength = physicalMappings.Sum(x => (long) x.LogicalClusterLength) * (long) volumeMetadata.AllocationUnitSize;
			if (dataSizeAligned > physicalBufferLength)
			{
				throw new InvalidOperationException(VirtualizationLocalization.DriverChangeLogFileIsNotLargeEnough);
			}

			//pad the buffer with zeros up to the physical buffer length
			Array.Resize(ref payload, (int) physicalBufferLength);

			ulong logicalPayloadBytesLeft = (ulong) physicalBufferLength;
			ulong payloadOffset = 0;

			var mappingEnumerator = physicalMappings.GetEnumerator();
			using (AdHocBuffer<byte> buffer = new AdHocBuffer<byte>(payload))
			{
				// Each pass takes the next mapping and writes as much of the rest of the payload
				// as it holds; since the payload length equals the sum of the mappings, the last
				// pass uses the last mapping. Mappings of 2 and 3 clusters of 4096 bytes write
				// 8192 bytes at offset 0, then 12288 at offset 8192.
				while (logicalPayloadBytesLeft > 0)
				{
					mappingEnumerator.MoveNext();
					ulong physicalExtentSizeInBytes = logicalPayloadBytesLeft;

					LogicalToPhysicalMapping physicalMapping = mappingEnumerator.Current;
					if (physicalExtentSizeInBytes > (physicalMapping.LogicalClusterLength * volumeMetadata.AllocationUnitSize))
					{
						physicalExtentSizeInBytes = physicalMapping.LogicalClusterLength * volumeMetadata.AllocationUnitSize;
					}

					// The subset is a view over this slice of the payload, so no bytes are copied
					// per mapping.
					using (var subSetBuffer = new SubsetBuffer<byte>(buffer, (uint) payloadOffset, (uint) physicalExtentSizeInBytes, false))
					{
						ulong physicalSectorLength = physicalExtentSizeInBytes / sectorSize;

						driverChangeLogFileVirtualDisk.Write(VirtualDiskTarget.Both, physicalMapping.PhysicalSectorOffset, physicalSectorLength, sectorSize, subSetBuffer);
					}

					logicalPayloadBytesLeft -= physicalExtentSizeInBytes;
					payloadOffset += physicalExtentSizeInBytes;
				}
			}
		}
	}
}
