namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The VMware Workstation hardware version a new machine is made for. The code names no
    /// member, so none is declared.
    /// </summary>
    public enum VmwareVersion
    {
    }
}
