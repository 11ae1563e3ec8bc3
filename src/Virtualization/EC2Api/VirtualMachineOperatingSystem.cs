namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// The Windows releases an EC2 standby instance's image is chosen for.
    /// </summary>
    public enum VirtualMachineOperatingSystem
    {
        Windows2003R2,
        Windows2008,
        Windows2008R2,
        Windows2012,
        Windows2012R2,
        Windows2016,
        Windows2019,
        Windows2022
    }
}
