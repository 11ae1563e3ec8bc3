/*
 * Tests QueryResult and ActiveDirectoryHelper without a directory server. One test builds a
 * QueryResult from FakeDirectory attributes and checks its typed reads, the empty values it gives
 * for a missing attribute, and that Dispose disposes only a value that was read. The other checks
 * that ResolveDomainName returns an IP address unchanged.
 */
using System;
using Replay.Common.Implementation.AD;
using Xunit;

namespace Replay.Common.Implementation.Tests.AD
{
    public class ActiveDirectoryTests
    {
        /// <summary>
        /// Stands in for an attribute value that must be released, recording whether Dispose was
        /// called so the test can see which values QueryResult disposes.
        /// </summary>
        private sealed class Handle : IDisposable
        {
            public bool Disposed;

            public void Dispose() => Disposed = true;
        }

        [Fact]
        public void QueryResultReadsTypedValuesAndReleasesWhatWasRead()
        {
            var guid = Guid.NewGuid();
            var read = new Handle();
            var unread = new Handle();
            // FakeDirectory.Object splits a string value at '|', so objectClass holds the two
            // values "top" and "msExchPrivateMDB". The int, bool, byte[] and Handle values each
            // stay a single value.
            var result = FakeDirectory.Entry(FakeDirectory.Object("cn", "MBX1", "objectGUID", guid.ToByteArray(), "msExchClusterStorageType", 2,
                "msExchRestore", true, "objectClass", "top|msExchPrivateMDB", "handle", read, "other", unread));

            Assert.Equal("MBX1", result.GetString("cn"));
            Assert.Equal(guid, result.GetGuid("objectGUID"));
            Assert.Equal(2, result.GetInt("msExchClusterStorageType"));
            Assert.True(result.GetBoolean("msExchRestore"));
            Assert.Equal(new[] { "top", "msExchPrivateMDB" }, result.GetStringCollection("objectClass"));
            Assert.True(result.Contains("cn"));
            Assert.Equal(new object[] { read }, result["handle"]);

            // Missing attributes read as empty values.
            Assert.Equal(new object[] { string.Empty, Guid.Empty, 0, false, false }, new object[] { result.GetString("name"),
                result.GetGuid("name"), result.GetInt("name"), result.GetBoolean("name"), result.Contains("name") });
            Assert.Empty(result.GetStringCollection("name"));

            // Only "handle" was read through the indexer above and "other" never was, so Dispose
            // is expected to release read and leave unread undisposed.
            result.Dispose();
            Assert.True(read.Disposed);
            Assert.False(unread.Disposed);
        }

        [Fact]
        public void AnAddressNeedsNoDomainControllerLookup()
        {
            Assert.Equal("10.1.2.3", ActiveDirectoryHelper.ResolveDomainName("10.1.2.3"));
        }
    }
}
