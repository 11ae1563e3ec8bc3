namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using VimApi;

    /// <summary>
    /// Esx data store maintenance mode.
    /// </summary>
    public enum DataStoreMaintenanceMode
    {
        /// <summary>
        /// Normal mode.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Entering the maintenance mode.
        /// </summary>
        EnteringMaintenance = 1,

        /// <summary>
        /// In the maintenance mode.
        /// </summary>
        InMaintenance = 2
    }
}
