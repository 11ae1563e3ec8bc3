/*
 * Tests the static PathExtensions helpers: paths relative to a root, long-path prefixing,
 * splitting a path into file and directory parts, and validation of relative path text.
 */
using System;
using System.IO;
using Replay.Common.Implementation.PathExtensions;
using Xunit;
using Paths = Replay.Common.Implementation.PathExtensions.PathExtensions;

namespace Replay.Common.Implementation.Tests.PathExtensions
{
    public class PathExtensionsTests
    {
        [Fact]
        public void SplitsAndRelatesWindowsPaths()
        {
            Assert.Equal(@"x\y.txt", Paths.GetRelativePath(@"C:\data", @"C:\data\x\y.txt"));
            // A path equal to the root is relative by an empty string.
            Assert.Equal(string.Empty, Paths.GetRelativePath(@"C:\data", @"C:\data"));
            // Drive paths get the \\?\ prefix; a UNC share path comes back unchanged.
            Assert.Equal(@"\\?\C:\data", @"C:\data".ToUncPath());
            Assert.Equal(@"\\server\share", @"\\server\share".ToUncPath());
            // The file/directory split goes through the platform's separator.
            var file = Path.Combine(Path.GetTempPath(), "data", "x", "y.txt");
            Assert.Equal("y.txt", file.GetFileFromPath());
            Assert.Equal(string.Empty, Path.GetDirectoryName(file).GetFileFromPath());
            Assert.EndsWith(Path.Combine("data", "x"), file.GetDirectoryFromPath());
            // Surrounding spaces are trimmed before the platform separator is appended.
            Assert.Equal("dir" + Path.DirectorySeparatorChar, " dir ".AppendDirPathSeparator());
            // Wildcards pass, a segment starting with a space fails, and a drive-rooted path
            // fails.
            Assert.True(Paths.CheckPath(@"dir\sub\file?.txt"));
            Assert.False(Paths.CheckPath(@"dir\ sub\file.txt"));
            Assert.False(Paths.CheckPath(@"C:\dir"));
        }

        [Fact]
        public void RefusesARootThatIsOnlyAPrefixOfTheFirstSegment()
        {
            // The root has to end at a segment boundary: C:\a is a text prefix of C:\ab but not
            // its parent folder.
            Assert.Throws<ArgumentException>(() => Paths.GetRelativePath(@"C:\a", @"C:\ab\file.txt"));
        }
    }
}
