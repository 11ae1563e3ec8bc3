/*
 * Tests NetworkScannerCacheService with a mocked INetworkScannerService. They check three things:
 * a read scans only on a miss, a failed scan is thrown once but not remembered, and StartCaching
 * fills the cache from a background scan. Each test removes the service's MemoryCache.Default
 * entry before it starts and again in finally, because that cache is process-wide and is shared
 * with the other classes in the same xUnit collection.
 */
using System;
using System.Runtime.Caching;
using System.Threading;
using Moq;
using Replay.Common.Contracts.NetworkScanner;
using Replay.Common.Implementation.Cache;
using Replay.Common.Implementation.NetworkScanner;
using Xunit;

namespace Replay.Common.Implementation.Tests.NetworkScanner
{
    // The scan result is MemoryCache.Default's "NetworkScanningResult" entry.
    [Collection("MemoryCache.Default")]
    public class NetworkScannerCacheServiceTests
    {
        /// <summary>
        /// Must match the entry name the service stores under; the tests clear and poll it
        /// directly.
        /// </summary>
        private const string Key = "NetworkScanningResult";

        [Fact]
        public void AMissScansOnceAndLaterReadsComeFromTheCache()
        {
            // Removing the entry first makes the first read a miss even if an earlier test left a
            // result behind.
            MemoryCache.Default.Remove(Key);
            var result = new ComputerInfoCollection { new ComputerInfo { HostName = "srv1" } };
            var scanner = new Mock<INetworkScannerService>();
            scanner.Setup(s => s.ScanNetwork()).Returns(result);
            try
            {
                using (var cache = new NetworkScannerCacheService(scanner.Object, new PolicyFactory()))
                {
                    // Assert.Same checks for the exact instance the mock returned, so the second
                    // read passing alongside Times.Once shows it came from the cache rather than
                    // from a second scan.
                    Assert.Same(result, cache.CachedNetworkScanningResult);
                    Assert.Same(result, cache.CachedNetworkScanningResult);
                    scanner.Verify(s => s.ScanNetwork(), Times.Once);
                }
            }
            finally
            {
                MemoryCache.Default.Remove(Key);
            }
        }

        [Fact]
        public void AFailedScanIsNotRethrownByTheNextCall()
        {
            MemoryCache.Default.Remove(Key);
            var result = new ComputerInfoCollection { new ComputerInfo { HostName = "srv3" } };
            var scanner = new Mock<INetworkScannerService>();
            // SetupSequence makes the first ScanNetwork call throw and the second return result,
            // so the next read can only pass if the failure was not stored.
            scanner.SetupSequence(s => s.ScanNetwork()).Throws(new InvalidOperationException("scan failed")).Returns(result);
            try
            {
                using (var cache = new NetworkScannerCacheService(scanner.Object, new PolicyFactory()))
                {
                    // The scan's exception reaches the caller wrapped in an AggregateException.
                    Assert.Throws<AggregateException>(() => cache.CachedNetworkScanningResult);
                    Assert.Same(result, cache.CachedNetworkScanningResult);
                }
            }
            finally
            {
                MemoryCache.Default.Remove(Key);
            }
        }

        [Fact]
        public void StartCachingScansInTheBackgroundAndFillsTheCache()
        {
            MemoryCache.Default.Remove(Key);
            var result = new ComputerInfoCollection { new ComputerInfo { HostName = "srv2" } };
            var scanned = new ManualResetEventSlim();
            var scanner = new Mock<INetworkScannerService>();
            // The callback signals as soon as ScanNetwork runs, so the test can wait for the
            // background scan instead of sleeping.
            scanner.Setup(s => s.ScanNetwork()).Returns(result).Callback(scanned.Set);
            try
            {
                using (var cache = new NetworkScannerCacheService(scanner.Object, new PolicyFactory()))
                {
                    cache.StartCaching();
                    Assert.True(scanned.Wait(10000));
                    // The scan returning does not mean the entry is already stored, so the entry
                    // is polled as well; both waits give up after ten seconds.
                    SpinWait.SpinUntil(() => MemoryCache.Default.Get(Key) != null, 10000);
                    // Caching is stopped before the read so that no further background scan can
                    // run; Times.Once then shows the read was served from the cache.
                    cache.StopCaching();

                    Assert.Same(result, cache.CachedNetworkScanningResult);
                    scanner.Verify(s => s.ScanNetwork(), Times.Once);
                }
            }
            finally
            {
                MemoryCache.Default.Remove(Key);
            }
        }
    }
}
