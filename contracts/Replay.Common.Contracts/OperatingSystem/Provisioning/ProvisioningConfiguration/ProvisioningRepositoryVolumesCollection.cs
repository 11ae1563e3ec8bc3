using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration
{
    /// <summary>
    /// The repository volumes of the provisioning configuration.
    /// </summary>
    public class ProvisioningRepositoryVolumesCollection : Collection<ProvisioningVolume>
    {
    }
}
