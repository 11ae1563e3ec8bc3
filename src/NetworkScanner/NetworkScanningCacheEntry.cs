using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;
using Replay.Common.Contracts.NetworkScanner;

namespace Replay.Common.Implementation.NetworkScanner
{
    /// <summary>
    /// Cache entry which represents single piece of data saved in memory cache <see cref="MemoryCache"/>
    /// </summary>
    public class NetworkScanningCacheEntry
    {
        /// <summary>
        /// Local network scanning result
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It's ok!")]
        public ComputerInfoCollection ComputersInfo { get; set; }
    }
}
