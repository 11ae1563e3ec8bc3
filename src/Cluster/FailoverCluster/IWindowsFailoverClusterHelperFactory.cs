namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    /// <summary>
    /// Builds <see cref="IWindowsFailoverClusterHelper"/> for a server (empty for this machine).
    /// </summary>
    public interface IWindowsFailoverClusterHelperFactory
    {
        IWindowsFailoverClusterHelper Create(string serverName, string userName, string password, bool logExceptions);
    }
}
