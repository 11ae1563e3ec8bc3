/*
 * Describes how VMDK disks are opened, created and checked for being snapshots over a VDDK
 * connection, and exposes the disk geometry values that go with converting a flat sector offset
 * into a three-part cylinder-head-sector tuple.
 */
using System;

using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
	public interface IVmdkVirtualDiskFactory
	{
		ulong SectorSize
		{
			get;
		}

		ulong BlockSize
		{
			get;
		}

		ushort SectorsPerHead
		{
			get;
		}

		ushort HeadsPerCylinder
		{
			get;
		}

		Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset);

		/// <summary>
		/// Takes a base path and a snapshot path together; openFlags defaults to OpenFlags.None
		/// when omitted.
		/// </summary>
		IVmdkVirtualDisk OpenExisting(IVddkConnection connection, string basePath, string snapPath, OpenFlags openFlags = OpenFlags.None);

		/// <summary>
		/// The progress callback is given progressCallbackData together with an int and returns a
		/// bool.
		/// </summary>
		IVmdkVirtualDisk CreateNew(IVddkConnection connection, HardwareVersion version, string path, ulong capacityInSectors, bool preallocate, Func<object, int, bool> progressCallback, object progressCallbackData);

		bool IsSnapshot(IVddkConnection connection, string path);
	}
}
