namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;

    using Replay.Common.Contracts.Metadata;

    /// <summary>
    /// Represents the connection to the PBM server.
    /// </summary>
    public interface IPbmConnection : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the <see cref="IPbmConnection"/> is connected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the storage profiles.
        /// </summary>
        PbmStorageProfileCollection StorageProfiles { get; }

        /// <summary>
        /// Connects to the specified server.
        /// </summary>
        /// <param name="url">Endpoint address.</param>
        /// <param name="cookies">Cookies.</param>
        /// <remarks>Metadata is retrieved both from the cache or PBM service to ensure that is updated.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#", Justification = "Why not?")]
        void Connect(string url, CookieContainer cookies);

        /// <summary>
        /// Gets the associated profiles for the specified virtual machine and virtual disks.
        /// </summary>
        /// <param name="virtualMachineMorValue">The virtual machine MOR value.</param>
        /// <param name="virtualDisksMorValues">The virtual disks MOR values.</param>
        /// <param name="serverUuid">The server UUID.</param>
        /// <returns>The collection of the associated profiles.</returns>
        PbmObjectStorageProfileCollection GetAssociatedProfiles(string virtualMachineMorValue, IEnumerable<string> virtualDisksMorValues, string serverUuid);

        /// <summary>
        /// Gets the compatible data store identifiers for the specified storage profile identifier.
        /// </summary>
        /// <param name="storageProfileId">The storage profile identifier.</param>
        /// <returns>The data store identifiers.</returns>
        IEnumerable<string> GetCompatibleDataStoreIds(string storageProfileId);

        /// <summary>
        /// Event handler for ESX connection refreshed event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="eventArgs">Event parameters</param>
        void HandleEsxConnectionRefreshed(object sender, EventArgs eventArgs);
    }
}
