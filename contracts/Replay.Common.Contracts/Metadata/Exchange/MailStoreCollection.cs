using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A list of MailStore.
    /// </summary>
    public class MailStoreCollection : Collection<MailStore>
    {
    }
}
