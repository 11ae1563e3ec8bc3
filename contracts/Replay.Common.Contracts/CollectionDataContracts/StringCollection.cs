using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.CollectionDataContracts
{
    /// <summary>
    /// A serialisable list of strings.
    /// </summary>
    public class StringCollection : Collection<string>
    {
        public StringCollection()
        {
        }

        /// <summary>
        /// Holds the given strings (copied, in order).
        /// </summary>
        public StringCollection(IEnumerable<string> items)
            : base(new List<string>(items))
        {
        }
    }
}
