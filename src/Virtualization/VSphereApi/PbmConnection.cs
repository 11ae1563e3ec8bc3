/*
 * Queries vCenter's storage policy service over SOAP. Connect builds the service proxy from a
 * vCenter URL and the cookies of an existing vSphere login, then fetches the service content;
 * every later query goes through that content's profile manager or placement solver.
 * StorageProfiles, GetAssociatedProfiles and GetCompatibleDataStoreIds read _service and _content
 * without a check, so Connect must have run first. HandleEsxConnectionRefreshed calls Connect
 * again with the remembered URL. Dispose drops both the proxy and the content, so IsConnected
 * turns false.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Web.Services.Protocols;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage.Pbm;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Logging;

    using SpbmProxyService;

    /// <summary>
    /// A session with vCenter's storage policy service (SPBM) at https://server/pbm/sdk. It rides
    /// on the vSphere login: the vSphere session cookie goes in every request's vcSessionCookie
    /// header, and a refreshed vSphere connection hands over its new cookie.
    /// </summary>
    public sealed class PbmConnection : IPbmConnection
    {
        private const string PbmSdkUrlFormat = "{0}/pbm/sdk";
        private const string VimSdkUrlFormat = "{0}/sdk";
        private const string SessionCookieName = "vmware_soap_session";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The value of the PbmServiceInstance reference for which Connect requests service
        /// content.
        /// </summary>
        private readonly string _svcRefName;
        private readonly CancellationToken _shutdownCancellationToken;
        /// <summary>
        /// Each Connect replaces these two, and Dispose clears them. A non-null _content is what
        /// IsConnected reports.
        /// </summary>
        private PbmServiceInternal _service;
        private PbmServiceInstanceContent _content;
        /// <summary>
        /// Connect remembers this so that a refreshed vSphere connection can reconnect to the same
        /// server.
        /// </summary>
        private string _url;

        public PbmConnection(string svcRefName, CancellationToken shutdownCancellationToken)
        {
            _svcRefName = svcRefName;
            _shutdownCancellationToken = shutdownCancellationToken;
        }

        public bool IsConnected => _content != null;

        /// <summary>
        /// The storage (requirement) profiles; each read asks the service again.
        /// </summary>
        public PbmStorageProfileCollection StorageProfiles
        {
            get
            {
                var result = new PbmStorageProfileCollection();
                // Only profiles of the STORAGE resource type in the REQUIREMENT category are
                // listed. When there are none, PbmRetrieveContent is not called and an empty
                // collection is returned.
                PbmProfileId[] ids = _service.PbmQueryProfile(_content.profileManager, new PbmProfileResourceType { resourceType = "STORAGE" }, "REQUIREMENT");
                if (ids == null || ids.Length == 0)
                {
                    return result;
                }

                foreach (PbmProfile profile in _service.PbmRetrieveContent(_content.profileManager, ids))
                {
                    // Only the unique id, name and description of each profile are copied.
                    result.Add(new PbmStorageProfile { Id = profile.profileId.uniqueId, Name = profile.name, Description = profile.description });
                }

                return result;
            }
        }

        /// <summary>
        /// Opens the session for the vCenter at url (https://server[:port]) with the cookies of its
        /// vSphere login.
        /// </summary>
        public void Connect(string url, CookieContainer cookies)
        {
            // If shutdown has been requested, the connect stops here, before the existing proxy is
            // touched.
            _shutdownCancellationToken.ThrowIfCancellationRequested();
            _url = url;
            // The previous proxy is disposed before the new one replaces it, so a reconnect leaves
            // only one proxy open.
            _service?.Dispose();
            // The session cookie belongs to the vSphere SDK URL, so it is read under that URI. If
            // no such cookie exists, the header carries null.
            _service = new PbmServiceInternal
            {
                Url = string.Format(System.Globalization.CultureInfo.InvariantCulture, PbmSdkUrlFormat, url),
                CookieContainer = cookies,
                VCenterSessionCookie = new PbmSessionCookie
                {
                    VCSessionCookie = cookies.GetCookies(new Uri(string.Format(System.Globalization.CultureInfo.InvariantCulture, VimSdkUrlFormat, url)))[SessionCookieName]?.Value
                }
            };
            // On a first connect, IsConnected becomes true only once this call has succeeded.
            _content = _service.PbmRetrieveServiceContent(new PbmManagedObjectReference { type = "PbmServiceInstance", Value = _svcRefName });
        }

        /// <summary>
        /// The profiles of the virtual machine and of its disks ("vm-42:2000", the VM's id and the
        /// disk's device key); objects without a profile are left out.
        /// </summary>
        public PbmObjectStorageProfileCollection GetAssociatedProfiles(string virtualMachineMorValue, IEnumerable<string> virtualDisksMorValues, string serverUuid)
        {
            // The machine comes first with object type virtualMachine. Each disk value follows as
            // virtualDiskId, and all of them use the same server UUID.
            var entities = new List<PbmServerObjectRef> { new PbmServerObjectRef { objectType = "virtualMachine", key = virtualMachineMorValue, serverUuid = serverUuid } };
            entities.AddRange(virtualDisksMorValues.Select(disk => new PbmServerObjectRef { objectType = "virtualDiskId", key = disk, serverUuid = serverUuid }));

            PbmQueryProfileResult[] results;
            try
            {
                // Only SOAP and web failures are wrapped in PbmProfileQueryFailedException; any
                // other exception passes through unchanged.
                results = _service.PbmQueryAssociatedProfiles(_content.profileManager, entities.ToArray());
            }
            catch (Exception exception) when (exception is SoapException || exception is WebException)
            {
                throw new PbmProfileQueryFailedException("Failed to query the storage profiles of virtual machine " + virtualMachineMorValue, exception);
            }

            var profiles = new PbmObjectStorageProfileCollection();
            // Objects with no profile are dropped, and when an object has several profile ids only
            // the first is kept. The object key becomes ObjectId, which
            // CreateVirtualMachineStorageProfileConfigSpec classifies as machine or disk by
            // looking for a colon.
            foreach (PbmQueryProfileResult result in results.Where(r => r.profileId != null && r.profileId.Length > 0))
            {
                profiles.Add(new PbmObjectStorageProfile { ObjectId = result.@object.key, ProfileId = result.profileId[0].uniqueId });
            }

            return profiles;
        }

        public IEnumerable<string> GetCompatibleDataStoreIds(string storageProfileId)
        {
            // A null answer counts as no hubs. Only hubs of type Datastore are returned, and only
            // their ids.
            PbmPlacementHub[] hubs = _service.PbmQueryMatchingHub(_content.placementSolver, null, new PbmProfileId { uniqueId = storageProfileId });
            return (hubs ?? new PbmPlacementHub[0]).Where(h => h.hubType == "Datastore").Select(h => h.hubId).ToList();
        }

        /// <summary>
        /// The vSphere connection logged in again: the session continues with its new cookie.
        /// </summary>
        public void HandleEsxConnectionRefreshed(object sender, EventArgs eventArgs)
        {
            var connection = sender as IEsxConnection;
            // Events from senders that are not vSphere connections are ignored, as are events that
            // arrive before any Connect.
            if (connection == null || _url == null)
            {
                return;
            }

            _logger.Debug("vSphere connection to {0} was refreshed, reconnecting to its storage policy service", _url);
            // Connect throws if shutdown has been requested, and that exception propagates out of
            // this handler to whatever raised the event.
            Connect(_url, connection.Cookies);
        }

        public void Dispose()
        {
            // Once this runs, IsConnected is false, and the queries need a new Connect before they
            // can be used.
            _service?.Dispose();
            _service = null;
            _content = null;
        }
    }
}
