namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The power state of an exported virtual machine.
    /// </summary>
    public enum VirtualMachinePowerState
    {
        Undefined,
        PoweredOff,
        PoweredOn,
        Paused
    }
}
