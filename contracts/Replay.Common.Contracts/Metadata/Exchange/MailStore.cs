using System;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange mailbox or public folder database: its directory object, its files and the
    /// volumes they lie on. Each path has a display form (as configured) and a resolved form.
    /// </summary>
    public class MailStore
    {
        public string CommonName { get; set; }

        public string DistinguishedName { get; set; }

        public string Name { get; set; }

        public Guid ObjectGuid { get; set; }

        public string LogPrefix { get; set; }

        public string LogFilePath { get; set; }

        public string DisplayLogFilePath { get; set; }

        public VolumeName LogVolume { get; set; }

        public string ExchangeDatabasePath { get; set; }

        public string DisplayExchangeDatabasePath { get; set; }

        public VolumeName ExchangeDatabaseVolume { get; set; }

        public string SystemPath { get; set; }

        public string DisplaySystemPath { get; set; }

        public VolumeName SystemVolume { get; set; }

        /// <summary>
        /// Whether the server the store was read for is its owning server.
        /// </summary>
        public bool IsOwner { get; set; }

        /// <summary>
        /// The database availability group the store is replicated in, if any.
        /// </summary>
        public string DagName { get; set; }

        public MailStoreType MailStoreType { get; set; }
    }
}
