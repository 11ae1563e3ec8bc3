/*
 * Declares the operations used to drive a VirtualBox installation: checking the installation and
 * its version, creating, configuring, renaming and deleting virtual machines, managing storage
 * controllers and disk attachments, and handling disk files and the medium registry. Most members
 * address a machine by its id string, while a few take a VirtualBoxVirtualMachineLocation, a file
 * path or a machine name instead. As an IDisposable, a client should be disposed once the caller
 * is finished with it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	public interface IVirtualBoxClient : IDisposable
	{
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I want this to be a method!")]
		string GetVirtualBoxVersion();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I want this to be a method!")]
		bool IsVirtualBoxInstalled();

		string GetVirtualMachineInfo(string id);

		bool IsVirtualMachinePoweredOff(VirtualBoxVirtualMachineLocation location);

		void CreateVirtualMachine(string virtualMachineName, string path, string systemType, string id);

		/// <summary>
		/// Sets name, BIOS type, memory, processor count and adapter count in one call; when a
		/// caller omits networkAdapterType it defaults to NetworkAdapterType.Undefined, the zero
		/// value.
		/// </summary>
		void ModifyVirtualMachine(string virtualMachineName, string id, string biosType, uint memory, uint processors, uint networkAdapters, NetworkAdapterType networkAdapterType = NetworkAdapterType.Undefined);

		void DeleteVirtualMachine(string id);

		bool VirtualMachineExists(string id);

		string GetFullVirtualMachinePath(string virtualMachineName, string path);

		bool VirtualMachineExistsAtPath(string path);

		string GetVirtualMachineNameAtPath(string path);

		string GetVirtualMachineIdAtPath(string path);

		string GetVirtualMachineNameById(string id);

		void RenameVirtualMachine(string id, VirtualBoxVirtualMachineLocation location);

		void SetBiosType(string id, string biosType);

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "IOAPIC", Justification = "I/O Advanced Programmable Interrupt Controller")]
		void SetIOAPICExtendedFeature(string id, bool enable);

		void SetProcessorsCount(string id, uint processors);

		void SetMemoryMegabytes(string id, uint megabytes);

		void SetNetworkAdaptersCount(string id, uint networkAdapters);

		void SetVideoMemoryMegabytes(string id, uint megabytes);

		void AddController(string id, string name, VirtualMachineStorageController type, OperatingSystemFamily operatingSystem, bool bootable = true);

		void RemoveController(string id, string name);

		/// <summary>
		/// This overload names the controller and the exact port and device slot, whereas the
		/// overload further down takes only a controller type and returns a string.
		/// </summary>
		void AttachVirtualDisk(string id, string controllerName, string diskPath, uint port, uint device);

		void DetachVirtualDisk(string id, string controllerName, uint port, uint device);

		string AttachVirtualDisk(string id, string diskPath, VirtualMachineStorageController controllerType, OperatingSystemFamily operatingSystem, bool bootable = true);

		/// <summary>
		/// Detaches by disk name rather than by controller slot and reports the outcome as a bool,
		/// unlike the void overload above.
		/// </summary>
		bool DetachVirtualDisk(string id, string diskName);

		/// <summary>
		/// Takes a virtual machine name, not the id that most other members use.
		/// </summary>
		System.Collections.Generic.IEnumerable<string> GetAttachedDisks(string virtualMachineName);

		VirtualMachineStorageController GetDiskControllerType(string id, string diskName);

		uint GetSnapshotCount(string id);

		IVirtualDisk OpenDisk(string path);

		IVirtualDisk CreateDisk(string path, ulong capacity, uint bytesPerSector, bool containsBootSystemVolume);

		bool FileExists(string path);

		void DeleteFile(string path);

		void RemoveMediumFromRegistry(string path, bool deleteMedia = false);

		string GetControllerInfo(string id, VirtualMachineStorageController controllerType);
	}
}
