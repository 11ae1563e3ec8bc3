namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How the disks of a machine exported to ESXi are spread over datastores.
    /// </summary>
    public enum VmwareEsxDiskAllocation
    {
        /// <summary>Each disk on the datastore its mapping names, the others on the chosen one.</summary>
        Variable,

        /// <summary>Each disk on the datastore with the least free space that still holds it.</summary>
        Fixed,

        Individual,

        Automatic,

        VMStorage
    }
}
