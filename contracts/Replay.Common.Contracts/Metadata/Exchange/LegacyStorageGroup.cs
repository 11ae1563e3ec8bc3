/*
 * Holds one Exchange 2003/2007 storage group as data only; ExchangeComponents copies every field
 * but the mail stores into a new group, once per ObjectGuid.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange 2003/2007 storage group: its log and system folders and its mail stores.
    /// </summary>
    public class LegacyStorageGroup
    {
        public string CommonName { get; set; }

        public string DistinguishedName { get; set; }

        public string Name { get; set; }

        public Guid ObjectGuid { get; set; }

        public string LogPrefix { get; set; }

        public bool IsRestoreGroup { get; set; }

        public string LogFilePath { get; set; }

        public string DisplayLogFilePath { get; set; }

        public VolumeName LogVolume { get; set; }

        public string SystemPath { get; set; }

        public string DisplaySystemPath { get; set; }

        public VolumeName SystemVolume { get; set; }

        /// <summary>
        /// Has no initializer, so it is null unless set; ExchangeComponents gives each copy an
        /// empty collection before adding stores.
        /// </summary>
        public LegacyMailStoreCollection MailStores { get; set; }
    }
}
