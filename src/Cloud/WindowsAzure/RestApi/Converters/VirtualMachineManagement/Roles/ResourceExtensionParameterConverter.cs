/*
 * Converts one resource-extension parameter contract into the SDK's
 * ResourceExtensionParameterValue. ResourceExtensionReferenceConverter maps each parameter of a
 * reference through it, but only when the reference has at least one parameter.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles
{
    using Microsoft.WindowsAzure.Management.Compute.Models;
    using ResourceExtensionParameterContracts = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ResourceExtensionParameter;

    public static class ResourceExtensionParameterConverter
    {
        /// <summary>
        /// The parameter must not be null, because ParameterType is read without a check.
        /// </summary>
        public static ResourceExtensionParameterValue ToResourceExtensionParameterValue(this ResourceExtensionParameterContracts parameter)
        {
            // Type is the enum name of ParameterType, set always; Key and Value are copied only
            // when not empty.
            var result = new ResourceExtensionParameterValue
            {
                Type = parameter.ParameterType.ToString(),
            };

            if (!string.IsNullOrEmpty(parameter.Key))
            {
                result.Key = parameter.Key;
            }

            // For example, a parameter with a Key but an empty Value yields a model with Key and
            // Type set and Value left at its default.
            if (!string.IsNullOrEmpty(parameter.Value))
            {
                result.Value = parameter.Value;
            }

            return result;
        }
    }
}
