/*
 * Turns vSphere property collector results into EsxObjectBase instances. Create chooses a subclass
 * from the reference's type string, and then each property pair, from either a full ObjectContent
 * or an ObjectUpdate change set, goes through SetProperty in the order received.
 */
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public static class EsxObjectConverter
    {
        public static EsxObjectBase ToEsxObject(ObjectContent content)
        {
            // The typed object is created before any property is applied, so each subclass's
            // SetProperty override handles its own names.
            var esxObject = Create(content.obj);

            if (content.propSet != null)
            {
                foreach (var dynamicProperty in content.propSet)
                {
                    esxObject.SetProperty(dynamicProperty.name, dynamicProperty.val);
                }
            }

            return esxObject;
        }

        public static EsxObjectBase ToEsxObject(ObjectUpdate content)
        {
            var esxObject = Create(content.obj);

            // The changes are applied to a newly created object, so the result holds only the
            // properties in this change set.
            if (content.changeSet != null)
            {
                foreach (var propertyChange in content.changeSet)
                {
                    esxObject.SetProperty(propertyChange.name, propertyChange.val);
                }
            }

            return esxObject;
        }

        private static EsxObjectBase Create(ManagedObjectReference mor)
        {
            switch (mor.type)
            {
                case "Datacenter": return new EsxDatacenter(mor);
                case "Datastore" : return new EsxDatastore(mor);
                case "ComputeResource":
                // Both compute resource types map to the same class.
                case "ClusterComputeResource": return new EsxComputeResource(mor);
                case "ResourcePool" : return new EsxResourcePool(mor);
                case "VirtualMachine" : return new EsxVirtualMachine(mor);
                case "HostSystem" : return new EsxHostSystem(mor);
                case "Folder" : return new EsxFolder(mor);
                case "OptionManager" : return new EsxVirtualCenterSettings(mor);
                case "VirtualApp": return new EsxVirtualApp(mor);
                // Unrecognised types still give a base object.
                default : return new EsxObjectBase(mor);
            }
        }
    }
}
