namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual machine lives: its name and a description of the place for logs.
    /// </summary>
    public interface IVirtualMachineLocation
    {
        string Name { get; }

        string Description { get; }
    }
}
