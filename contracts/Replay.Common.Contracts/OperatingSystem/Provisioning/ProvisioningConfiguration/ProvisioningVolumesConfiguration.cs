/*
 * Groups the provisioned volumes by use into four lists (repository, VM reserve, backup and RASR)
 * and can render them as one line of text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration
{
    /// <summary>
    /// The volumes the appliance provisioned, by use; stored as XML (XmlSerializer) on the
    /// appliance's volumes.
    /// </summary>
    public class ProvisioningVolumesConfiguration
    {
        /// <summary>
        /// The four lists are created here and have no setters; XmlSerializer fills get-only
        /// collections by adding to the ones already present, so they must exist before
        /// deserialization.
        /// </summary>
        public ProvisioningVolumesConfiguration()
        {
            RepositoryVolumes = new ProvisioningRepositoryVolumesCollection();
            VirtualReservedVolumes = new Collection<ProvisioningVolume>();
            BackupVolumes = new Collection<ProvisioningVolume>();
            RasrVolumes = new Collection<ProvisioningVolume>();
        }

        public ProvisioningRepositoryVolumesCollection RepositoryVolumes { get; }

        public Collection<ProvisioningVolume> VirtualReservedVolumes { get; }

        public Collection<ProvisioningVolume> BackupVolumes { get; }

        public Collection<ProvisioningVolume> RasrVolumes { get; }

        /// <summary>
        /// One line per use, naming its volumes and mount points.
        /// </summary>
        public override string ToString()
        {
            // Renders each volume as "name (mount point)", joined by ", "; an empty list renders
            // as an empty string. RepositoryVolumes fits this parameter because its type derives
            // from Collection<ProvisioningVolume>.
            string List(Collection<ProvisioningVolume> volumes) =>
                string.Join(", ", volumes.Select(v => string.Format(CultureInfo.InvariantCulture, "{0} ({1})", v.StorageVolumeName, v.MountPoint)));

            // For example, with one repository volume R1 mounted at E:\ and no others, the result
            // is "Repository: R1 (E:\); VM reserve: ; Backup: ; RASR: ". InvariantCulture keeps
            // the output the same on every locale.
            return string.Format(CultureInfo.InvariantCulture, "Repository: {0}; VM reserve: {1}; Backup: {2}; RASR: {3}",
                List(RepositoryVolumes), List(VirtualReservedVolumes), List(BackupVolumes), List(RasrVolumes));
        }
    }
}
