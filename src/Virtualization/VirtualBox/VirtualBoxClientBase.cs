using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	/// <summary>
	/// Base of the VirtualBox clients: the names the controllers they add get, as VirtualBox's own
	/// tools name them.
	/// </summary>
	public abstract class VirtualBoxClientBase
	{
		public static string DefaultControllerName(VirtualMachineStorageController controller)
		{
			switch (controller)
			{
				case VirtualMachineStorageController.Ide:
					return "IDE";
				case VirtualMachineStorageController.Lsi:
					return "SCSI";
				case VirtualMachineStorageController.Sata:
					return "SATA";
				case VirtualMachineStorageController.LsiSas:
					return "SAS";
				case VirtualMachineStorageController.Nvme:
					return "NVMe";
				default:
					return controller.ToString();
			}
		}
	}
}
