/*
 * Answers RAID configuration lookups from an XML document embedded in this assembly. The document
 * is deserialized once, on first use, into a BmrProvisioning tree. Disk groups are found by
 * walking that tree from the server model named by the inherited ServerModelName to the requested
 * enclosure. The class also builds default repository disk names of the form label_number that do
 * not clash with existing volume names.
 */
namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;
    using Replay.Common.Contracts.OperatingSystem;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Localization.Base.Contracts;

    public class EmbeddedXmlApplianceModelMetadataService : BaseApplianceModelMetadataService
    {
        private const string ResourceFileName = "Replay.Common.Implementation.OperatingSystem.Provisioning.RaidConfiguration.ApplianceModel.xml";

        private const string RepositoryDiskNameTemplate = "{0}_{1}";

        /// <summary>
        /// Lazy&lt;T&gt; created with only a factory is thread-safe and runs GetBmrProvisioning at
        /// most once. If that call throws, the same exception is rethrown on every later access.
        /// </summary>
        private readonly Lazy<BmrProvisioning> _bmrProvisioning;

        public EmbeddedXmlApplianceModelMetadataService(IWmiWrapperFactory wmiWrapperFactory)
            : base(wmiWrapperFactory)
        {
            this._bmrProvisioning = new Lazy<BmrProvisioning>(this.GetBmrProvisioning);
        }

        public override DiskGroup GetDiskGroup(string enclosureName, string diskGroupName)
        {
            Logger.Debug("Get the disk group '{0}' of the enclosure '{1}'", diskGroupName, enclosureName);

            // Errors for an unknown server model or enclosure come from GetDiskGroups. This method
            // only adds the not-found error for the group itself, and returns the first group
            // whose DiskGroupType equals the name.
            var diskGroup = this.GetDiskGroups(enclosureName).FirstOrDefault(x => x.DiskGroupType.Equals(diskGroupName));

            if (diskGroup == null)
            {
                throw new ApplianceConfigurationException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.RaidConfigDiskGroupNotFoundError, diskGroupName, enclosureName));
            }

            return diskGroup;
        }

        public override IEnumerable<DiskGroup> GetDiskGroups(string enclosureName)
        {
            // If ServerModelName is null, no model matches, and the error message shows the text
            // NULL in its place.
            var serverModel = this._bmrProvisioning.Value.ServerModels.FirstOrDefault(x => x.Name.Equals(this.ServerModelName));

            if (serverModel == null)
            {
                throw new ApplianceConfigurationException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.RaidConfigServerModelNotFoundError, this.ServerModelName ?? "NULL"));
            }

            var enclosure = serverModel.Enclosures.FirstOrDefault(x => x.Name.Equals(enclosureName));

            if (enclosure == null)
            {
                throw new ApplianceConfigurationException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.RaidConfigEnclosureNotFoundError, enclosureName, this.ServerModelName));
            }

            return enclosure.DiskGroups;
        }

        public override string GenerateDefaultRepositoryDiskName(ProvisioningRepositoryVolumesCollection knownRepositoryDisks, global::Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts.DiskGroup diskGroup, IList<IStorageVolume> allAvailableDisks)
        {
            // Numbering starts after the known repository disks. With two known disks and label
            // "Data", the first candidate is "Data_3". If a volume named "data_3" already exists,
            // the name check ignores case and the method tries "Data_4". A null known list starts
            // at "Data_1".
            int nextDefaultDiskNumber = (knownRepositoryDisks == null ? 0 : knownRepositoryDisks.Count) + 1;

            string diskName = string.Format(CultureInfo.InvariantCulture, RepositoryDiskNameTemplate, diskGroup.Label, nextDefaultDiskNumber);

            // If the disk name is already used we increment the disk number by one and retry
            while (allAvailableDisks != null && allAvailableDisks.Any(d => string.Equals(d.Name, diskName, StringComparison.OrdinalIgnoreCase)))
            {
                nextDefaultDiskNumber++;
                diskName = string.Format(CultureInfo.InvariantCulture, RepositoryDiskNameTemplate, diskGroup.Label, nextDefaultDiskNumber);
            }

            return diskName;
        }

        private BmrProvisioning GetBmrProvisioning()
        {
            Logger.Debug("Read disk groups configuration from the XML resource file '{0}'", ResourceFileName);

            var xmlSerializer = new XmlSerializer(typeof(BmrProvisioning));

            BmrProvisioning bmrProvisioning;
            // The resource is looked up by its full manifest name. A null stream means no resource
            // of that name is embedded, and this is reported as a configuration error.
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceFileName))
            {
                if (resourceStream == null)
                {
                    throw new ApplianceConfigurationException(SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.ReadResourceFileError,
                        ResourceFileName));
                }

                var reader = new StreamReader(resourceStream);
                // A null result from deserialization is also turned into a configuration error, so
                // callers never receive a null tree.
                bmrProvisioning = xmlSerializer.Deserialize(reader) as BmrProvisioning;

                if (bmrProvisioning == null)
                {
                    throw new ApplianceConfigurationException(SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.DeserializeResourceFileError,
                        ResourceFileName));
                }
            }

            return bmrProvisioning;
        }
    }
}
