namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Base of the locations of the virtual machine targets.
    /// </summary>
    public abstract class VirtualMachineLocation : IVirtualMachineLocation
    {
        protected VirtualMachineLocation(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public abstract string Description { get; }

        public override string ToString()
        {
            return Description;
        }
    }
}
