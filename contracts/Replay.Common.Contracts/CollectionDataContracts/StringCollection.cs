using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.CollectionDataContracts
{
    /// <summary>
    /// A serialisable list of strings.
    /// </summary>
    public class StringCollection : Collection<string>
    {
    }
}
