using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange server: its directory object, install and data folders, version, clustering and
    /// mail stores. MetadataError holds what stopped its mail stores being read.
    /// </summary>
    public class ExchangeServer
    {
        public string CommonName { get; set; }

        public string DisplayName { get; set; }

        public string DistinguishedName { get; set; }

        public Guid ObjectGuid { get; set; }

        /// <summary>
        /// The directory's version text, e.g. "Version 15.1 (Build 30225.42)".
        /// </summary>
        public string SerialNumber { get; set; }

        public ExchangeServerVersion Version { get; set; }

        public PeFilePlatform Platform { get; set; }

        public bool IsServiceRunning { get; set; }

        public string InstallPath { get; set; }

        public string DisplayInstallPath { get; set; }

        public VolumeName InstallVolume { get; set; }

        public string DataPath { get; set; }

        public string DisplayDataPath { get; set; }

        public VolumeName DataVolume { get; set; }

        public ExchangeClusterType ClusterType { get; set; }

        /// <summary>
        /// Distinguished name of the database availability group the server belongs to, if any.
        /// </summary>
        public string DagLink { get; set; }

        public MailStoreCollection MailStores { get; set; } = new MailStoreCollection();

        /// <summary>The storage groups of Exchange 2003 and 2007; null for later versions.</summary>
        public LegacyStorageGroupCollection LegacyStorageGroups { get; set; }

        public ServerError MetadataError { get; set; }
    }
}
