/*
 * Unit tests for CloudProviderRoutines: how folder paths are normalized, and how ProcessData
 * copies a stream in chunks and reports progress.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Implementation.Cloud;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    public class CloudProviderRoutinesTests
    {
        [Fact]
        public void FolderPathsEndWithOneDelimiter()
        {
            Assert.Equal("a/b/", CloudProviderRoutines.GetNormalizedCloudFolderPath("a/b"));
            Assert.Equal("a/b/", CloudProviderRoutines.GetNormalizedCloudFolderPath("a/b/"));
            Assert.Equal(string.Empty, CloudProviderRoutines.GetNormalizedCloudFolderPath(null));
            Assert.Equal("a" + Path.DirectorySeparatorChar + "b", CloudProviderRoutines.GetNormalizedWindowsFolderPath("a/b/"));
        }

        [Fact]
        public void ProcessDataCopiesInChunksUntilCancelled()
        {
            var output = new MemoryStream();
            ulong reported = 0;
            int calls = 0;
            // 10 bytes copied with a chunk size of 4 go as 4, 4 and 2, so the callback runs three
            // times and its counts add up to 10.
            new MemoryStream(new byte[10]).ProcessData(output, 4, CancellationToken.None, n => { reported += n; calls++; });
            Assert.Equal(10, output.Length);
            Assert.Equal(10ul, reported);
            Assert.Equal(3, calls);

            // The token is already cancelled, so the call throws before it writes anything, and
            // the output keeps its earlier 10 bytes.
            Assert.Throws<OperationCanceledException>(() => new MemoryStream(new byte[10]).ProcessData(output, 4, new CancellationToken(true), null));
            Assert.Equal(10, output.Length);
        }
    }
}
