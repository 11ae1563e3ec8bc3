using System;
using System.Linq;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The Exchange objects that lie on one volume. A legacy storage group is held as a copy that
    /// lists only the mail stores added for this volume; objects are told apart by ObjectGuid and
    /// each is added once.
    /// </summary>
    public class ExchangeComponents
    {
        public LegacyStorageGroupCollection LegacyStorageGroups { get; set; } = new LegacyStorageGroupCollection();

        public MailStoreCollection MailStores { get; set; } = new MailStoreCollection();

        public void AddLegacyStorageGroupToComponent(LegacyStorageGroup storageGroup)
        {
            if (LegacyStorageGroups.Any(x => x.ObjectGuid == storageGroup.ObjectGuid))
            {
                return;
            }

            LegacyStorageGroups.Add(new LegacyStorageGroup
            {
                CommonName = storageGroup.CommonName,
                DistinguishedName = storageGroup.DistinguishedName,
                Name = storageGroup.Name,
                ObjectGuid = storageGroup.ObjectGuid,
                LogPrefix = storageGroup.LogPrefix,
                IsRestoreGroup = storageGroup.IsRestoreGroup,
                LogFilePath = storageGroup.LogFilePath,
                DisplayLogFilePath = storageGroup.DisplayLogFilePath,
                LogVolume = storageGroup.LogVolume,
                SystemPath = storageGroup.SystemPath,
                DisplaySystemPath = storageGroup.DisplaySystemPath,
                SystemVolume = storageGroup.SystemVolume,
                MailStores = new LegacyMailStoreCollection()
            });
        }

        /// <summary>
        /// Adds the mail store to the copy of its storage group, which must have been added.
        /// </summary>
        public void AddLegacyMailStoreToComponent(Guid storageGroupGuid, LegacyMailStore mailStore)
        {
            var storageGroup = LegacyStorageGroups.First(x => x.ObjectGuid == storageGroupGuid);
            if (storageGroup.MailStores.All(x => x.ObjectGuid != mailStore.ObjectGuid))
            {
                storageGroup.MailStores.Add(mailStore);
            }
        }

        public void AddMailStoreToComponent(MailStore mailStore)
        {
            if (MailStores.All(x => x.ObjectGuid != mailStore.ObjectGuid))
            {
                MailStores.Add(mailStore);
            }
        }
    }
}
