namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// Connected vSphere servers shared by the jobs that use the same server and login.
    /// </summary>
    public interface IEsxServerCacheService
    {
        /// <summary>The cached connection for the server and login, connected and refreshed when new.</summary>
        IEsxServer GetEsxServer(string server, int port, string userName, string password);

        /// <summary>Keeps the connection from being dropped while a job uses it.</summary>
        void KeepAliveConnection(IEsxServer esxServer);

        /// <summary>The job is done with the connection.</summary>
        void ReleaseConnection(IEsxServer esxServer);
    }
}
