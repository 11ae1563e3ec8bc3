namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    /// <summary>
    /// Factory for IAdvancedDisk creation.
    /// </summary>
    public class AdvancedDiskFactory : IAdvancedDiskFactory
    {
        /// <summary>Creates the specified disk.</summary>
        /// <param name="disk">The disk.</param>
        /// <returns>IAdvancedDisk object.</returns>
        public IAdvancedDisk Create(IVdsDisk disk)
        {
            // Throws when the disk has no advanced disk object.
            return new AdvancedDisk(disk);
        }
    }
}
