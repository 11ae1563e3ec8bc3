namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// ESX PBM Connection factory.
    /// </summary>
    public interface IPbmConnectionFactory
    {
        /// <summary>
        /// Creates the esx connection.
        /// </summary>
        /// <param name="svcRefName">Service reference name.</param>
        /// <returns>Esx PBM connection.</returns>
        IPbmConnection Create(string svcRefName);
    }
}
