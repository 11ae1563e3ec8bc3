/*
 * A list of PbmStorageProfile items.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Storage.Pbm;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Adds no members to Collection&lt;T&gt;.
    /// </summary>
    public class PbmStorageProfileCollection : Collection<PbmStorageProfile>
    {
    }
}
