/*
 * Creates uniquely named SMB shares over WMI for a remote Hyper-V location, authenticates a UNC
 * path into each one, and deletes them again on disposal. CreateNetworkShareForRemoteLocation
 * builds the share and records its name in _currentShares. It can first clear every share and
 * share session whose name begins with this core's id. DetachShare drops a name from that list,
 * and Dispose deletes whatever is still listed. Share names have the form "{coreId}-{guid}", and
 * the prefix matching in the cleanup methods relies on that form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.NetworkAccess;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVRemoteLocationShare : IHyperVRemoteLocationShare
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Path segment marker compared against the upper-cased location; cluster storage locations
        /// are shared at this folder rather than at the full path.
        /// </summary>
        private const string ClusterStorage = "CLUSTERSTORAGE";

        private readonly IWmiWrapper _wmiWrapper;
        private readonly INetworkShareMapper _networkShareMapper;
        /// <summary>
        /// Names of shares created by this instance that Dispose must still delete; DetachShare
        /// removes entries so those shares outlive disposal.
        /// </summary>
        private readonly IList<string> _currentShares;
        /// <summary>
        /// Prefix of every share name created here; the cleanup methods find earlier shares of this
        /// core by it.
        /// </summary>
        private readonly Guid _coreId;

        private bool _disposed;

        public HyperVRemoteLocationShare(IWmiWrapper wmiWrapper, INetworkShareMapper networkShareMapper, IApplicationIdService applicationIdService)
        {
            _wmiWrapper = wmiWrapper;
            _networkShareMapper = networkShareMapper;
            _coreId = applicationIdService.CoreId;
            _currentShares = new List<string>();
        }

        public string CreateNetworkShareForRemoteLocation(string remoteLocation, bool deleteObsoleteShares = false)
        {
            // The whole path is upper-cased first, so the returned access path is upper-case too
            // and the ClusterStorage checks ignore the caller's casing.
            remoteLocation = remoteLocation.ToUpper(CultureInfo.InvariantCulture);
            var isOriginLocatedInsideClusterStorage = remoteLocation.Contains(ClusterStorage);
            var directoriesInOriginLocationPath = remoteLocation.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // For a cluster path the share covers the location up to and including the last
            // CLUSTERSTORAGE; e.g. C:\ClusterStorage\Volume1\VMs gives share root
            // C:\CLUSTERSTORAGE, while any other location is shared whole.
            var remoteLocationPathToShare = isOriginLocatedInsideClusterStorage
                ? remoteLocation.Substring(0, remoteLocation.LastIndexOf(ClusterStorage, StringComparison.Ordinal) + ClusterStorage.Length) : remoteLocation;

            // Cleanup runs before the new share exists, so the prefix match cannot remove the
            // share about to be created.
            if (deleteObsoleteShares)
            {
                DeleteObsoleteShares();
                TerminateSessionsToShare();
            }

            // The core id prefix lets the cleanup methods find shares from this core later; the
            // new Guid keeps each call's share distinct.
            var shareName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", _coreId, Guid.NewGuid());
            _wmiWrapper.CreateShare(remoteLocationPathToShare, shareName);
            var accessPath = string.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", _wmiWrapper.HostName, shareName);
            // Re-appends the segments after the first segment equal to CLUSTERSTORAGE; continuing
            // the example, segments C:, CLUSTERSTORAGE, VOLUME1, VMS give
            // \\host\share\VOLUME1\VMS.
            if (isOriginLocatedInsideClusterStorage)
            {
                var indexOfClusterStorageInOriginalLocation = directoriesInOriginLocationPath.ToList().FindIndex(x => x.Equals(ClusterStorage));
                for (var i = indexOfClusterStorageInOriginalLocation + 1; i < directoriesInOriginLocationPath.Length; i++)
                {
                    accessPath += string.Format(CultureInfo.InvariantCulture, @"\{0}", directoriesInOriginLocationPath[i]);
                }
            }

            try
            {
                // Connects to the UNC path with the WMI wrapper's credentials; a
                // MultipleConnectionsException is only logged and the existing mapping is used.
                _networkShareMapper.AuthenticateNetworkPath(accessPath, _wmiWrapper.UserName, _wmiWrapper.Password);
            }
            catch (MultipleConnectionsException)
            {
                _logger.Warn("Share is already mapped - will use previous connection.");
            }

            // Recorded only after authentication succeeds or is tolerated; if another exception
            // escapes, the share exists but is not listed, so Dispose will not delete it.
            _currentShares.Add(shareName);
            return accessPath;
        }

        /// <summary>
        /// Hands a share back to the caller: the name leaves the list so Dispose won't delete it;
        /// unknown names are ignored and the share itself is not touched here.
        /// </summary>
        public void DetachShare(string shareName)
        {
            var shareNameIndex = _currentShares.IndexOf(shareName);
            if (shareNameIndex != -1)
            {
                _currentShares.Remove(shareName);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!this._disposed)
                {
                    // Iterates a copy because entries are removed from _currentShares inside the
                    // loop. Each share is removed even if its deletion failed, and a second
                    // Dispose does nothing.
                    var sharesCopy = new List<string>(_currentShares);
                    foreach(var share in sharesCopy)
                    {
                        _logger.Debug("Deleting share '{0}'", share);
                        try
                        {
                            _wmiWrapper.DeleteShare(share);
                        }
                        catch (Exception ex)
                        {
                            _logger.DebugException(ex, "Dispose of Hyper-V Remote Location Share has failed");
                        }
                        _currentShares.Remove(share);
                    }

                    this._disposed = true;
                }
            }
        }

        /// <summary>
        /// Deletes every share on the WMI host whose name starts with this core's id, ignoring
        /// case. A WmiShareException on one share is logged as a warning and the loop continues.
        /// Any other failure, including the enumeration itself, ends the loop and is only logged.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It isn't a critical error")]
        private void DeleteObsoleteShares()
        {
            _logger.Debug("Trying to delete obsolete shares for Hyper-V export...");
            try
            {
                var sharesAtInitiator = _wmiWrapper.EnumShares();
                var obsoleteShares = sharesAtInitiator.Where(x => x.Name.StartsWith(_coreId.ToString(), StringComparison.OrdinalIgnoreCase));
                foreach (var obsoleteShare in obsoleteShares)
                {
                    try
                    {
                        _wmiWrapper.DeleteShare(obsoleteShare.Name);
                        _logger.Debug("Obsolete share '{0}' has been deleted successfully", obsoleteShare.Name);
                    }
                    catch (WmiShareException e)
                    {
                        _logger.WarnException(e, "Obsolete share '{0}' hasn't been deleted", obsoleteShare.Name);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Something went wrong during obsolete shares were deleting");
            }
        }

        /// <summary>
        /// Terminates sessions for every connection whose share name starts with the core id, so a
        /// share with several connections is passed once per connection. Any exception stops the
        /// remaining terminations and is logged, never rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It isn't a critical operation and shouldn't fail the whole process")]
        private void TerminateSessionsToShare()
        {
            _logger.Debug("Trying to terminate share sessions");

            try
            {
                var sharesConnections = _wmiWrapper.EnumSharesConnections();
                var sharesConnectionsFromInitiator = sharesConnections.Where(x => x.ShareName.StartsWith(_coreId.ToString(), StringComparison.OrdinalIgnoreCase));
                foreach (var shareConnection in sharesConnectionsFromInitiator)
                {
                    _wmiWrapper.TerminateSessions(shareConnection.ShareName);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Something went wrong during terminate share sessions");
            }
        }
    }
}
