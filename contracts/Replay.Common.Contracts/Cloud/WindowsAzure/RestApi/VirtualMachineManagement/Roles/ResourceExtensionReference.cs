/*
 * A resource extension installed on a role: reference name, publisher, name, version and settings;
 * State is a constant, the same for every reference.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles
{
    public class ResourceExtensionReference
    {
        public const string State = "Enable";

        public string ReferenceName { get; set; }

        public string Publisher { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public IList<ResourceExtensionParameter> ResourceExtensionParameters { get; set; }
    }
}
