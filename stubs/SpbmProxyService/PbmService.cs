// Stand-in for SpbmProxyService.PbmService, the SOAP client of vCenter's storage policy service
// (SPBM, pbm.wsdl), which no registry serves. Like VimService it sends nothing: its calls are
// answered by the PbmInventory registered for the host of Url. The vCenter session, which the real
// service reads from the vcSessionCookie SOAP header, is not checked.
using System;
using System.Linq;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SpbmProxyService
{
    [WebServiceBinding(Name = "PbmBinding", Namespace = "urn:pbm")]
    public class PbmService : SoapHttpClientProtocol
    {
        public PbmServiceInstanceContent PbmRetrieveServiceContent(PbmManagedObjectReference _this)
        {
            Server();
            return new PbmServiceInstanceContent
            {
                profileManager = new PbmManagedObjectReference { type = "PbmProfileProfileManager", Value = "ProfileManager" },
                placementSolver = new PbmManagedObjectReference { type = "PbmPlacementSolver", Value = "PlacementSolver" }
            };
        }

        public PbmProfileId[] PbmQueryProfile(PbmManagedObjectReference _this, PbmProfileResourceType resourceType, string profileCategory)
        {
            // This stub ignores resourceType and profileCategory and returns every registered
            // profile; the real service returns only the profiles of that category.
            return Session().Profiles.Select(p => p.profileId).ToArray();
        }

        public PbmProfile[] PbmRetrieveContent(PbmManagedObjectReference _this, PbmProfileId[] profileIds)
        {
            return Session().Profiles.Where(p => profileIds.Any(id => id.uniqueId == p.profileId.uniqueId)).ToArray();
        }

        public PbmQueryProfileResult[] PbmQueryAssociatedProfiles(PbmManagedObjectReference _this, PbmServerObjectRef[] entities)
        {
            PbmInventory server = Session();
            return entities.Select(e => new PbmQueryProfileResult
            {
                @object = e,
                profileId = server.Associations.TryGetValue(e.key, out string profile) ? new[] { new PbmProfileId { uniqueId = profile } } : new PbmProfileId[0]
            }).ToArray();
        }

        public PbmPlacementHub[] PbmQueryMatchingHub(PbmManagedObjectReference _this, PbmPlacementHub[] hubsToSearch, PbmProfileId profile)
        {
            PbmInventory server = Session();
            // This stub ignores hubsToSearch and returns every datastore listed for the profile;
            // the real solver matches only among the hubs given.
            return server.CompatibleDatastores.TryGetValue(profile.uniqueId, out string[] datastores)
                ? datastores.Select(d => new PbmPlacementHub { hubType = "Datastore", hubId = d }).ToArray()
                : new PbmPlacementHub[0];
        }

        private PbmInventory Server()
        {
            string host = new Uri(Url).Authority;
            return PbmInventory.Find(host) ?? throw new WebException("The remote name could not be resolved: '" + host + "'", WebExceptionStatus.NameResolutionFailure);
        }

        private PbmInventory Session()
        {
            return Server();
        }
    }
}
