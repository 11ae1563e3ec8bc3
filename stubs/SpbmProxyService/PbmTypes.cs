// Stand-in for the data objects of the SPBM SOAP client (SpbmProxyService, pbm.wsdl): plain classes
// with the WSDL's field names, only those the library reads or writes.
namespace SpbmProxyService
{
    public class PbmManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class PbmServiceInstanceContent
    {
        public PbmManagedObjectReference profileManager;
        public PbmManagedObjectReference placementSolver;
    }

    public class PbmProfileId
    {
        public string uniqueId;
    }

    public class PbmProfileResourceType
    {
        public string resourceType;
    }

    public class PbmProfile
    {
        public PbmProfileId profileId;
        public string name;
        public string description;
    }

    public class PbmServerObjectRef
    {
        public string objectType;
        public string key;
        public string serverUuid;
    }

    public class PbmQueryProfileResult
    {
        public PbmServerObjectRef @object;
        public PbmProfileId[] profileId;
    }

    public class PbmPlacementHub
    {
        public string hubType;
        public string hubId;
    }
}
