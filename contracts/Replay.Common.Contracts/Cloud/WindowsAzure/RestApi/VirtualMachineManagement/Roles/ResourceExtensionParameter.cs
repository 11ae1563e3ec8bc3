/*
 * A key and value setting of an extension, marked public or private.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles
{
    public class ResourceExtensionParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public ResourceExtensionParameterType ParameterType { get; set; }
    }
}
