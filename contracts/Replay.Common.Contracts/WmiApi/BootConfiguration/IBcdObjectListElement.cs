/*
 * Object-list element from GetObjectList, holding the ids that SetObjectList writes as guids.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    public interface IBcdObjectListElement : IBcdElement
    {
        IEnumerable<string> ObjectIds { get; }
    }
}
