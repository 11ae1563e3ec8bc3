/*
 * Describes each VMware virtual disk bus (NVMe, IDE, SATA and SCSI) through one shared interface.
 * Each helper gives the controller limits, the .vmx text templates that declare a controller and
 * attach a disk, and a regex that reads disk entries back from such text. CurrentControllersCount
 * starts at 0 in every helper and is left for callers to update, so they can compare it with
 * MaxControllersCount.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Replay.Common.Implementation.Virtualization.VMWare
{
  [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "NVMe", Justification = "It is correcly")]
  public sealed class VmwareNVMeControllerInformationHelper : IVmwareControllerInformationHelper
  {
    public VmwareNVMeControllerInformationHelper()
    {
      CurrentControllersCount = 0;
    }

    public string ControllerVirtualDevice
    {
      // NVMe writes no virtualDev line, so there is no device name to put in one.
      get { return string.Empty; }
    }

    public int MaxControllersCount
    {
      get { return 4; }
    }

    public int CurrentControllersCount { get; set; }

    public int MaxTargetsPerControllerCount
    {
      get { return 15; }
    }

    public string DiskControllerTemplate
    {
      // Only the {0} controller index is filled. Unlike the IDE, SATA and SCSI templates, there is
      // no virtualDev line and no {1} argument.
      get { return "nvme{0}.present = \"TRUE\"\r\n"; }
    }

    public string DiskTemplate
    {
      // {0} is the controller index, {1} the target on it and {2} the disk file path. For example,
      // (0, 1, "a.vmdk") yields nvme0:1.present = "TRUE" and nvme0:1.fileName = "a.vmdk", each
      // ending in CRLF.
      get { return "nvme{0}:{1}.present = \"TRUE\"\r\nnvme{0}:{1}.fileName = \"{2}\"\r\n"; }
    }

    public Regex DiskEntryRegex
    {
      // Each get builds a new Regex. Group 1 is the controller index, group 2 the target and group
      // 3 the quoted file name, matching the fileName line that DiskTemplate writes.
      get { return new Regex("nvme(\\d+):(\\d+).fileName = \"([^\"]+)\""); }
    }
  }

  public sealed class VmwareIdeControllerInformationHelper : IVmwareControllerInformationHelper
  {
    private const string IdeAtapiControllerVirtualDev = "atapi";

    public VmwareIdeControllerInformationHelper()
    {
      CurrentControllersCount = 0;
    }

    public string ControllerVirtualDevice
    {
      get { return IdeAtapiControllerVirtualDev; }
    }

    public int MaxControllersCount
    {
      // Two IDE controllers with two targets each give at most four disks on this bus.
      get { return 2; }
    }

    public int CurrentControllersCount { get; set; }

    public int MaxTargetsPerControllerCount
    {
      get { return 2; }
    }

    public string DiskControllerTemplate
    {
      // {1} takes ControllerVirtualDevice. For example, (1, "atapi") yields ide1.present = "TRUE"
      // and ide1.virtualDev = "atapi".
      get { return "ide{0}.present = \"TRUE\"\r\nide{0}.virtualDev = \"{1}\"\r\n"; }
    }

    public string DiskTemplate
    {
      get { return "ide{0}:{1}.present = \"TRUE\"\r\nide{0}:{1}.fileName = \"{2}\"\r\n"; }
    }

    public Regex DiskEntryRegex
    {
      get { return new Regex("ide(\\d+):(\\d+).fileName = \"([^\"]+)\""); }
    }
  }

  [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sata", Justification = "It is correcly")]
  public sealed class VmwareSataControllerInformationHelper : IVmwareControllerInformationHelper
  {
    private const string AhciSataControllerVirtualDev = "ahci";

    public VmwareSataControllerInformationHelper()
    {
      CurrentControllersCount = 0;
    }

    public string ControllerVirtualDevice
    {
      get { return AhciSataControllerVirtualDev; }
    }

    public string GuestOSName { get; set; }

    public int MaxControllersCount
    {
      get { return 4; }
    }

    public int CurrentControllersCount { get; set; }

    public int MaxTargetsPerControllerCount
    {
      // With 4 controllers this allows up to 120 SATA disks.
      get { return 30; }
    }

    public string DiskControllerTemplate
    {
      get { return "sata{0}.present = \"TRUE\"\r\nsata{0}.virtualDev = \"{1}\"\r\n"; }
    }

    public string DiskTemplate
    {
      get { return "sata{0}:{1}.present = \"TRUE\"\r\nsata{0}:{1}.fileName = \"{2}\"\r\n"; }
    }

    public Regex DiskEntryRegex
    {
      get { return new Regex("sata(\\d+):(\\d+).fileName = \"([^\"]+)\""); }
    }
  }

  public sealed class VmwareScsiControllerInformationHelper : IVmwareControllerInformationHelper
  {
    private const string LsiScsiControllerVirtualDev = "lsilogic";
    private const string LsiSasControllerVirtualDev = "lsisas1068";
    private const string WindowsServer2003Standardx64EditionOsName = "winNetStandard-64";

    public VmwareScsiControllerInformationHelper(bool isSasBus, string guestOSName)
    {
      IsSasBus = isSasBus;
      GuestOSName = guestOSName;
      CurrentControllersCount = 0;
    }

    public string ControllerVirtualDevice
    {
      get
      {
        // SAS is chosen only when the bus was created as SAS and the guest OS name differs from
        // the constant above. For example, (true, "winNetStandard-64") yields "lsilogic", and
        // (false, anything) also yields "lsilogic".
        if (IsSasBus && GuestOSName != WindowsServer2003Standardx64EditionOsName)
        {
          return LsiSasControllerVirtualDev;
        }
        return LsiScsiControllerVirtualDev;
      }
    }

    public bool IsSasBus { get; private set; }

    public string GuestOSName { get; private set; }

    public int MaxControllersCount
    {
      get { return 4; }
    }

    public int CurrentControllersCount { get; set; }

    public int MaxTargetsPerControllerCount
    {
      // 4 controllers times 16 targets gives 64 SCSI slots.
      get { return 16; }
    }

    public string DiskControllerTemplate
    {
      get { return "scsi{0}.present = \"TRUE\"\r\nscsi{0}.virtualDev = \"{1}\"\r\n"; }
    }

    public string DiskTemplate
    {
      get { return "scsi{0}:{1}.present = \"TRUE\"\r\nscsi{0}:{1}.fileName = \"{2}\"\r\n"; }
    }

    public Regex DiskEntryRegex
    {
      get { return new Regex("scsi(\\d+):(\\d+).fileName = \"([^\"]+)\""); }
    }
  }
}
