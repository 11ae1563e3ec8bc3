/*
 * Maps NetVault contract objects to the tape and virtual-device models used elsewhere. Drive
 * records are copied field for field. A library device is first classified as standalone or tape
 * library and given a display name, and the overload that takes drive records then attaches the
 * matching drives bay by bay. Requests for virtual devices become create models stamped with the
 * local machine name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
	static class NetVaultExtensions
	{
		/// <summary>
		/// Copies each listed drive field one to one, with no conversion or checks.
		/// </summary>
		public static TapeDrive ToTapeDrive(this DriveInfo drive)
		{
            return new TapeDrive
            {
                Bay = drive.Bay,
                BayId = drive.BayId,
                BlockSize = drive.BlockSize,
                DriveId = drive.DriveId,
                DriveName = drive.DriveName,
                MediaId = drive.MediaId,
                MediaLabel = drive.MediaLabel,
                MediaName = drive.MediaName,
                MediaPresent = drive.MediaPresent,
                Status = drive.Status,
            };
		}

		/// <summary>
		/// Sets only the class, the display name and the copied library fields; drives are attached
		/// by the overload below.
		/// </summary>
		public static TapeDevice ToTapeDrive(this Device device)
		{
		    var tapeDevice = new TapeDevice
		    {
		        LibraryId = device.LibraryId,
		        Path = device.LibraryName,
		        DriveCount = device.DriveCount,
		        SlotCount = device.SlotCount,
		        Vendor = device.Vendor,
		        Status = device.LibraryStatus
		    };

		    // A device counts as standalone only when it has zero drives and a blank library name.
		    // For example, DriveCount 0, an empty name and three bays gives "Standalone Drives:
		    // 3". A nonzero drive count or any named library falls to the library branch.
		    if(device.DriveCount == 0 && string.IsNullOrWhiteSpace(device.LibraryName))
		    {
		        tapeDevice.DeviceClass = TapeDeviceClass.Standalone;
                tapeDevice.DisplayName = Localization.Base.Contracts.SafeFormatter.Format(CultureInfo.InvariantCulture, "Standalone Drives: {0}", device.Bays.Count());
		    }
		    else
		    {
		        // Example: a library named L with 2 drives and 24 slots displays "Tape Library: L
		        // (drives: 2, slots: 24)".
		        tapeDevice.DeviceClass = TapeDeviceClass.TapeLibrary;
		        tapeDevice.DisplayName = Localization.Base.Contracts.SafeFormatter.Format(CultureInfo.InvariantCulture, "Tape Library: {0} (drives: {1}, slots: {2})", device.LibraryName, device.DriveCount, device.SlotCount);
		    }

			return tapeDevice;
		}

		public static TapeDevice ToTapeDrive(this Device device, IEnumerable<DriveInfo> driveInfo)
		{
			// Classification must run first, because the drive filter below depends on
			// DeviceClass.
			var tapeDevice = device.ToTapeDrive();
			// Each bay gets at most one drive; bays with no matching drive are skipped.
			// SingleOrDefault throws if two drives of the same kind match one bay.
			foreach (var bay in device.Bays)
			{
				//Find the drive. NetVault "physical removables" will have non-library devices with same bay as library devices. It is distinguished by having "LibDrive" set to "false".
				var firstDrive = driveInfo.SingleOrDefault(d =>
					(tapeDevice.DeviceClass == TapeDeviceClass.Standalone && d.Bay == bay && d.LibDrive == false)
					|| (tapeDevice.DeviceClass != TapeDeviceClass.Standalone && d.Bay == bay && d.LibDrive == true && d.LibraryName == device.LibraryName));
				// A bay with no matching record is not an error, so the device can list fewer
				// drives than its copied DriveCount.
				if (firstDrive != null)
				{
					//Add to the tape device drive collection
					tapeDevice.Drives.Add(firstDrive.ToTapeDrive());
				}
			}
			return tapeDevice;
		}


		/// <summary>
		/// Machine comes from the machine running this code, not from the request, and the capacity
		/// passes through unchanged.
		/// </summary>
		public static VirtualDiskDevice ToVirtualDiskDevice(this CreateVirtualDevice tapeDevice)
		{
			return new VirtualDiskDevice
				{
					Name = tapeDevice.DisplayName,
					BarcodePrefix = tapeDevice.BarcodePrefix,
                    Machine = Environment.MachineName,
                    MediaCapacityGB = tapeDevice.CapacityInGB,
					Path = tapeDevice.Location,
				};
		}

		/// <summary>
		/// MediaCapacity is copied into MediaCapacityGB with no unit conversion, and the drive and
		/// slot counts pass through unchecked.
		/// </summary>
		public static VirtualTapeLibrary ToVirtualTapeLibrary(this CreateVirtualTape virtualTape)
		{
			return new VirtualTapeLibrary
				{
					Name = virtualTape.DisplayName,
					Path = virtualTape.Location,
					BarcodePrefix = virtualTape.BarcodePrefix,
                    Machine = Environment.MachineName,
                    DriveCount = virtualTape.DriveCount, 
					MediaCapacityGB = virtualTape.MediaCapacity, 
					SlotCount = virtualTape.SlotCount
				};
		}

		/// <summary>
		/// Copies only identity and count fields, so DeviceClass, DisplayName, LibraryId and Status
		/// keep whatever defaults TapeDevice gives them.
		/// </summary>
		public static TapeDevice ToTapeDevice(this StorageDevice storageDevice)
		{
			return new TapeDevice
				{
					DeviceName = storageDevice.DeviceName,
					Product = storageDevice.Product,
					SerialNumber = storageDevice.SerialNumber,
					Vendor = storageDevice.Vendor,
					DriveCount = storageDevice.DriveCount,
					SlotCount = storageDevice.SlotCount
				};
		}
	}
}
