using System.CodeDom.Compiler;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.ProvisioningConfiguration
{
    /// <summary>
    /// This enumeration defined all the Internal Volumes that exist on a SRM machine, which do not include certain volumes such as SAV which utilize a single or minimal
    /// number of physical disks.
    /// </summary>
    public enum SrmProvisioningVolumeType
    {
        /// <summary>
        /// Not explicitly specifying the VolumeNumber on which the fill up logic must be performed.
        /// Hence, fill up while assigning volumeNumbers, starting from VolumeNumber = 0
        /// </summary>
        Repository,

        /// <summary>
        /// Explicitly checking if the VolumeNumber = 1 has been provided to the drier in the configuration file.
        /// </summary>
        [GeneratedCode("Manually", "N/A")]
        VM_Reserve,

        /// <summary>
        /// Volume for dedup or other future features
        /// </summary>
        External
    }
}
