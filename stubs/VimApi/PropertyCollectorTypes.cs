// Stand-in for the property-collector data objects of VMware's vSphere Web Services SDK client
// (VimApi, the vim25 SOAP proxy made by wsdl.exe), which no registry serves: plain classes with the
// fields the library reads and writes, lower-case names as in the WSDL.
using System;

namespace VimApi
{
    /// <summary>
    /// Empty here, whereas the WSDL's DynamicData carries dynamicType and dynamicProperty fields,
    /// so no object derived from it holds extra dynamic properties.
    /// </summary>
    public class DynamicData
    {
    }

    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class DynamicProperty : DynamicData
    {
        public string name;
        public object val;
    }

    public class MissingProperty : DynamicData
    {
        public string path;
        public LocalizedMethodFault fault;
    }

    public class ObjectContent : DynamicData
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
        public MissingProperty[] missingSet;
    }

    public class SelectionSpec : DynamicData
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public bool skipSpecified;
        public SelectionSpec[] selectSet;
    }

    public class PropertySpec : DynamicData
    {
        public string type;
        public bool all;
        public bool allSpecified;
        public string[] pathSet;
    }

    public class ObjectSpec : DynamicData
    {
        public ManagedObjectReference obj;
        public bool skip;
        public bool skipSpecified;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec : DynamicData
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public enum ObjectUpdateKind
    {
        modify,
        enter,
        leave
    }

    public enum PropertyChangeOp
    {
        add,
        remove,
        assign,
        indirectRemove
    }

    public class PropertyChange : DynamicData
    {
        public string name;
        public PropertyChangeOp op;
        public object val;
    }

    public class ObjectUpdate : DynamicData
    {
        public ObjectUpdateKind kind;
        public ManagedObjectReference obj;
        public PropertyChange[] changeSet;
    }

    public class PropertyFilterUpdate : DynamicData
    {
        public ManagedObjectReference filter;
        public ObjectUpdate[] objectSet;
    }

    public class UpdateSet : DynamicData
    {
        public string version;
        public PropertyFilterUpdate[] filterSet;
    }

    public class AboutInfo : DynamicData
    {
        public string name;
        public string fullName;
        public string vendor;
        public string version;
        public string build;
        public string apiType;
        public string apiVersion;
        public string instanceUuid;
        public string productLineId;
    }

    /// <summary>
    /// Names fewer managed objects than the WSDL's ServiceContent, which also has references such
    /// as viewManager and authorizationManager; code reading those cannot compile against this
    /// stub.
    /// </summary>
    public class ServiceContent : DynamicData
    {
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public AboutInfo about;
        public ManagedObjectReference setting;
        public ManagedObjectReference sessionManager;
        public ManagedObjectReference taskManager;
        public ManagedObjectReference licenseManager;
        public ManagedObjectReference searchIndex;
        public ManagedObjectReference fileManager;
    }

    public class UserSession : DynamicData
    {
        public string key;
        public string userName;
        public DateTime loginTime;
    }

    public class KeyAnyValue : DynamicData
    {
        public string key;
        public object value;
    }

    public class OptionValue : DynamicData
    {
        public string key;
        public object value;
    }

    public class Description : DynamicData
    {
        public string label;
        public string summary;
    }

    public class ElementDescription : Description
    {
        public string key;
    }

    public class LocalizableMessage : DynamicData
    {
        public string key;
        public KeyAnyValue[] arg;
        public string message;
    }

    public class LicenseManagerLicenseInfo : DynamicData
    {
        public string licenseKey;
        public string editionKey;
        public string name;
        public KeyAnyValue[] properties;
    }

    public enum TaskInfoState
    {
        queued,
        running,
        success,
        error
    }

    /// <summary>
    /// Lacks the WSDL TaskInfo's timing fields such as queueTime, startTime and completeTime, so no
    /// task here reports when it was queued, started or finished.
    /// </summary>
    public class TaskInfo : DynamicData
    {
        public string key;
        public ManagedObjectReference task;
        public string name;
        public string descriptionId;
        public ManagedObjectReference entity;
        public TaskInfoState state;
        public bool cancelable;
        public LocalizedMethodFault error;
        public object result;
        public int progress;
        public bool progressSpecified;
    }
}
