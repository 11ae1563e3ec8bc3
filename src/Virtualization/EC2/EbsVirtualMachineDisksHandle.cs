/*
 * Holds a fixed copy of named virtual disks for lookup by name. On Dispose it hands itself once to
 * the callback given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.EC2
{
	public sealed class EbsVirtualMachineDisksHandle : IVirtualMachineDisksHandle
	{
		private Action<IVirtualMachineDisksHandle> _disposeCallback;
		private List<Tuple<string, IVirtualDisk>> _disks;

		public EbsVirtualMachineDisksHandle(IEnumerable<Tuple<string, IVirtualDisk>> disks, Action<IVirtualMachineDisksHandle> disposeCallback)
		{
			_disposeCallback = disposeCallback;
			_disks = new List<Tuple<string, IVirtualDisk>>(disks);
		}

		public IVirtualDisk GetDisk(string name)
		{
			// SingleOrDefault throws InvalidOperationException if two disks share the name; no
			// match gives null, which is reported as an ArgumentException.
			var disk = _disks.SingleOrDefault(d => d.Item1 == name);

			if (disk == null)
			{
				throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskNameDoesNotExist, "name");
			}

			return disk.Item2;
		}

		public void ReplaceDisk(string name, IVirtualDisk newDisk)
		{
			throw new NotSupportedException();
		}

		public void Dispose()
		{
			if (_disks != null)
			{
				// Only the list is dropped; the disks are not disposed here. The callback is
				// cleared after one call, so a repeated Dispose does nothing more.
				_disks = null;
			}

			if (_disposeCallback != null)
			{
				_disposeCallback(this);
				_disposeCallback = null;
			}
		}
	}
}
