/*
 * Builds EbsVirtualDisk objects that share one Win32 wrapper. OpenExisting wraps existing volumes.
 * CreateNew asks the instance's server for a new volume sized in whole gigabytes, tags it and
 * wraps it with no snapshot.
 */
using System.Globalization;
using Amazon.EC2.Model;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.EC2
{
	public class EbsVirtualDiskFactory : IEbsVirtualDiskFactory
	{
		private readonly IWin32 _win32;

		/// <summary>
		/// The disks' devices are opened through win32.
		/// </summary>
		public EbsVirtualDiskFactory(IWin32 win32)
		{
			_win32 = win32;
		}

		public IEbsVirtualDisk OpenExisting(AmazonCredentials credentials, IEC2Instance instance, IEbsDiskMounter mounter, IEC2Volume baseVolume, IEC2Volume snapVolume)
		{
			return new EbsVirtualDisk(credentials, instance, mounter, _win32, baseVolume, snapVolume);
		}

		public IEbsVirtualDisk CreateNew(AmazonCredentials credentials, string name, IEC2Instance instance, IEbsDiskMounter mounter, ulong capacityInSectors)
		{
			// Calculate size in GB:
			ulong sizeInGb = capacityInSectors*EbsVirtualDisk.EC2SectorSize/1024/1024/1024;
			// Integer division truncates, so the size is converted back to sectors to round up.
			// For example, 3,000,000 sectors gives 1 GB, which holds only 2,097,152 sectors, so 2
			// GB is created.
			ulong diskSizeTest = sizeInGb*1024*1024*1024/EbsVirtualDisk.EC2SectorSize;

			if (diskSizeTest < capacityInSectors)
			{
				sizeInGb++;
			}

			var diskVolume = instance.Server.CreateVolume((int) sizeInGb);

			diskVolume.AddTag("AAName", name);
			// Joins the instance's Name tag and the disk name: "web" and "disk1" give "web-disk1".
			diskVolume.AddTag("Name", string.Format(CultureInfo.InvariantCulture, "{0}-{1}", instance.Tags["Name"], name));

			return new EbsVirtualDisk(credentials, instance, mounter, _win32, diskVolume, null);
		}
	}
}
