namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement
{
    /// <summary>
    /// An internal load balancer of a deployment.
    /// </summary>
    public class LoadBalancer
    {
        public string Name { get; set; }

        public FrontEndIpConfiguration FrontEndIpConfiguration { get; set; }
    }
}
