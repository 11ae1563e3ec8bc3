/*
 * Whether an extension setting is public or private.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles
{
    public enum ResourceExtensionParameterType
    {
        Public,
        Private
    }
}
