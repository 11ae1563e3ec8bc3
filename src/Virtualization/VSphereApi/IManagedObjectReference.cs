namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Represents the object has MOR.
    /// </summary>
    public interface IManagedObjectReference
    {
        /// <summary>
        /// Gets the managed object reference.
        /// </summary>
        VimApi.ManagedObjectReference Mor { get; }
    }
}
