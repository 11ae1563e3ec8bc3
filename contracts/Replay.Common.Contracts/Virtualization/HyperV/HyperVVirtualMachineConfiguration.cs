using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Exported configuration files to create a machine from, and the checkpoint type to give it
    /// (Disabled, the default: the one the files hold).
    /// </summary>
    [DataContract]
    public class HyperVVirtualMachineConfiguration
    {
        public HyperVVirtualMachineConfiguration()
        {
            ConfigurationFiles = new VirtualMachineConfigurationFileCollection();
            SnapshotsType = UserSnapshotType.Disabled;
        }

        [DataMember]
        public UserSnapshotType SnapshotsType { get; set; }

        [DataMember]
        public VirtualMachineConfigurationFileCollection ConfigurationFiles { get; set; }
    }
}
