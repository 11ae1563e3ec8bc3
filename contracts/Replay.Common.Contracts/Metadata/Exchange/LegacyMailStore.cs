/*
 * Holds one Exchange 2003/2007 mail store as data only; ExchangeComponents adds it to a storage
 * group's MailStores, skipping any store whose ObjectGuid is already there.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A mail store of an Exchange 2003/2007 storage group.
    /// </summary>
    public class LegacyMailStore
    {
        public string CommonName { get; set; }

        public string DistinguishedName { get; set; }

        public string Name { get; set; }

        public Guid ObjectGuid { get; set; }

        public string ExchangeDatabasePath { get; set; }

        public string DisplayExchangeDatabasePath { get; set; }

        public VolumeName ExchangeDatabaseVolume { get; set; }

        public MailStoreType MailStoreType { get; set; }
    }
}
