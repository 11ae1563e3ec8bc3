// Stands in for ParallelLinqOptions and its AsParallel of Microsoft's ParallelExtensionsExtras
// (samples for .NET 4), which no registry serves.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace System.Linq
{
    /// <summary>
    /// Options of a parallel query; MaxDegreeOfParallelism caps the threads it runs on.
    /// </summary>
    public class ParallelLinqOptions : ParallelOptions
    {
    }

    public static class ParallelLinqOptionsExtensions
    {
        /// <summary>
        /// The source as a parallel query with the options applied (a MaxDegreeOfParallelism below
        /// 1 leaves PLINQ's own).
        /// </summary>
        public static ParallelQuery<T> AsParallel<T>(this IEnumerable<T> source, ParallelLinqOptions parallelOptions)
        {
            var query = source.AsParallel();
            return parallelOptions.MaxDegreeOfParallelism >= 1 ? query.WithDegreeOfParallelism(parallelOptions.MaxDegreeOfParallelism) : query;
        }
    }
}
