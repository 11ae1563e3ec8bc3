/*
 * Wraps the sequence of objects of type T that a fetch query returns.
 */
using System.Collections.Generic;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    internal class FetchQueryResponse<T>
    {
        public IEnumerable<T> Objects { get; set; }
    }
}
