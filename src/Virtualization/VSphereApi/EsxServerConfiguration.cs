/*
 * Holds the settings for one ESX server or vCenter connection. The constructor creates an empty
 * vMotion configuration so that VmotionConfig starts non-null.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxServerConfiguration
    {
        public EsxServerConfiguration()
        {
            VmotionConfig = new VmotionConfiguration();
        }
        public System.Guid ServerId { get; set; }
        public VmotionConfiguration VmotionConfig { get; set; }
        public bool IsVcenter { get; set; }
        public string ManagementServerAddress { get; set; }
    }
}
