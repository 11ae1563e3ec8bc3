// Stands in for SingleItemPartitioner of Microsoft's ParallelExtensionsExtras (samples for .NET 4),
// which no registry serves.
using System.Collections.Generic;

namespace System.Collections.Concurrent.Partitioners
{
    public static class SingleItemPartitioner
    {
        /// <summary>
        /// A partitioner that hands the workers one item at a time, with no chunking or buffering.
        /// </summary>
        public static OrderablePartitioner<T> Create<T>(IEnumerable<T> source)
        {
            return Partitioner.Create(source, EnumerablePartitionerOptions.NoBuffering);
        }
    }
}
