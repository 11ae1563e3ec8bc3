/*
 * Converts a load-balancer contract into the compute SDK LoadBalancer model.
 * VirtualMachineDeploymentConverter applies it to each load-balancer entry of a deployment, and
 * the nested front-end configuration is passed on to FrontEndIpConfigurationConverter.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement
{
    using LoadBalancerContract = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.LoadBalancer;
    using LoadBalancerModel = Microsoft.WindowsAzure.Management.Compute.Models.LoadBalancer;

    public static class LoadBalancerConverter
    {
        /// <summary>
        /// A null front-end configuration leaves the model's FrontendIPConfiguration unset instead
        /// of converting it.
        /// </summary>
        public static LoadBalancerModel ToLoadBalancer(this LoadBalancerContract balancer)
        {
            var result = new LoadBalancerModel();

            // An empty or null name is left unset on the model rather than copied as an empty
            // string.
            if (!string.IsNullOrEmpty(balancer.Name))
            {
                result.Name = balancer.Name;
            }

            if (balancer.FrontEndIpConfiguration != null)
            {
                // Calling the extension method as a plain static method has the same result as the
                // extension syntax.
                result.FrontendIPConfiguration = FrontEndIpConfigurationConverter.ToFrontEndIpConfiguration(balancer.FrontEndIpConfiguration);
            }

            return result;
        }
    }
}
