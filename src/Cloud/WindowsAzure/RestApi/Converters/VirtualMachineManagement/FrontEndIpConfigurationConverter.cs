/*
 * Converts a front-end IP configuration contract into the compute SDK's FrontendIPConfiguration
 * model. LoadBalancerConverter calls it for a balancer's nested front-end configuration, so its
 * output becomes the FrontendIPConfiguration of each converted load balancer.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement
{
    using FrontEndIpConfigurationContract = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.FrontEndIpConfiguration;
    using FrontEndIpConfigurationModel = Microsoft.WindowsAzure.Management.Compute.Models.FrontendIPConfiguration;

    public static class FrontEndIpConfigurationConverter
    {
        /// <summary>
        /// The configuration must not be null, because its properties are read without a check.
        /// </summary>
        public static FrontEndIpConfigurationModel ToFrontEndIpConfiguration(this FrontEndIpConfigurationContract configuration)
        {
            // Type always comes from the contract's static ConfigurationType, whatever the
            // instance holds. The other fields are copied only when they are not empty.
            var result = new FrontEndIpConfigurationModel
            {
                Type = FrontEndIpConfigurationContract.ConfigurationType
            };

            // For example, an empty StaticVirtualNetworkIpAddress leaves the model's
            // StaticVirtualNetworkIPAddress at its default, not set to an empty string.
            if (!string.IsNullOrEmpty(configuration.StaticVirtualNetworkIpAddress))
            {
                result.StaticVirtualNetworkIPAddress = configuration.StaticVirtualNetworkIpAddress;
            }

            if (!string.IsNullOrEmpty(configuration.SubnetName))
            {
                result.SubnetName = configuration.SubnetName;
            }

            return result;
        }
    }
}
