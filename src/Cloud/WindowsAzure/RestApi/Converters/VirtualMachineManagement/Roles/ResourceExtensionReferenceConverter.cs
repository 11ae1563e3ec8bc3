/*
 * Converts a resource extension reference contract into the compute library's
 * ResourceExtensionReference. Each string field is copied only when it is non-empty. The parameter
 * list is converted element by element through ToResourceExtensionParameterValue.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles
{
    using System.Linq;
    using Microsoft.WindowsAzure.Management.Compute.Models;
    using ResourceExtensionReferenceContracts = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ResourceExtensionReference;

    public static class ResourceExtensionReferenceConverter
    {
        public static ResourceExtensionReference ToResourceExtensionReference(this ResourceExtensionReferenceContracts reference)
        {
            var result = new ResourceExtensionReference
            {
                State = ResourceExtensionReferenceContracts.State
            };

            if (!string.IsNullOrEmpty(reference.ReferenceName))
            {
                result.ReferenceName = reference.ReferenceName;
            }

            if (!string.IsNullOrEmpty(reference.Publisher))
            {
                result.Publisher = reference.Publisher;
            }

            if (!string.IsNullOrEmpty(reference.Name))
            {
                result.Name = reference.Name;
            }

            if (!string.IsNullOrEmpty(reference.Version))
            {
                result.Version = reference.Version;
            }

            // A null or empty parameter collection leaves ResourceExtensionParameterValues
            // unassigned rather than setting an empty list. Otherwise each parameter is converted
            // in input order, and ToList makes the model hold a concrete list instead of a
            // deferred query.
            if (reference.ResourceExtensionParameters != null && reference.ResourceExtensionParameters.Any())
            {
                result.ResourceExtensionParameterValues = reference.ResourceExtensionParameters
                    .Select(r => r.ToResourceExtensionParameterValue())
                    .ToList();
            }

            return result;
        }
    }
}
