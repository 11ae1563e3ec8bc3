using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Names of network adapter types a virtual machine can be given.
    /// </summary>
    public class NetworkAdapterTypeCollection : Collection<string>
    {
        public NetworkAdapterTypeCollection()
        {
        }

        public NetworkAdapterTypeCollection(IList<string> types)
            : base(types)
        {
        }
    }
}
