namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using VimApi;

    /// <summary>
    /// ESX server connection.
    /// </summary>
    public interface IEsxConnection : IDisposable
    {
        /// <summary>
        /// Event handler when connection is refreshed (well I mean died by some exception and restored after that)
        /// </summary>
        event EventHandler ConnectionRefreshed;

        /// <summary>
        /// Gets service reference.
        /// </summary>
        VimApi.ManagedObjectReference ServiceRef { get; }

        /// <summary>
        /// Gets service content.
        /// </summary>
        VimApi.ServiceContent ServiceContent { get; }

        /// <summary>
        /// Gets property collector.
        /// </summary>
        VimApi.ManagedObjectReference PropCol { get; }

        /// <summary>
        /// Gets root folder.
        /// </summary>
        VimApi.ManagedObjectReference Root { get; }

        /// <summary>
        /// Gets connection state.
        /// </summary>
        ConnectionState State { get; }

        /// <summary>
        /// Gets value indicating whether the connection is opened.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets cookies.
        /// </summary>
        CookieContainer Cookies { get; }

        /// <summary>
        /// Gets server information.
        /// </summary>
        /// <param name="url">Endpoint address.</param>
        /// <returns>Server information.</returns>
        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#", Justification = "It's ok")]
        VimApi.AboutInfo GetInfo(string url);

        /// <summary>
        /// Connects to the specified server.
        /// </summary>
        /// <param name="url">Endpoint address.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#", Justification = "Why not?")]
        void Connect(string url, string userName, string password);

        /// <summary>
        /// Refreshes the connection.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void RefreshConnection(CancellationToken cancellationToken);

        /// <summary>
        /// Query command for vim service.
        /// </summary>
        /// <param name="serviceAction">Vim service action.</param>
        void Query(Action<VimService> serviceAction);

        /// <summary>
        /// Query command for vim service.
        /// </summary>
        /// <typeparam name="T">Method result type.</typeparam>
        /// <param name="serviceAction">Vim service action.</param>
        /// <returns>Method result.</returns>
        T Query<T>(Func<VimService, T> serviceAction);

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="datacenterName">Name of the datacenter.</param>
        /// <param name="dataStoreName">Name of the data store.</param>
        /// <param name="fileName">The device file ID without the path.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The downloaded file bytes.</returns>
        Task<byte[]> DownloadFile(string datacenterName, string dataStoreName, string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// Uploads the file.
        /// </summary>
        /// <param name="datacenterName">Name of the datacenter.</param>
        /// <param name="dataStoreName">Name of the data store.</param>
        /// <param name="fileName">The device file ID without the path.</param>
        /// <param name="data">The data to upload.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The upload task.</returns>
        Task UploadFile(string datacenterName, string dataStoreName, string fileName, byte[] data, CancellationToken cancellationToken);
    }
}
