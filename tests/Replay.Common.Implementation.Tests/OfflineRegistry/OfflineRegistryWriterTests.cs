/*
 * Tests the offline registry writer by writing data-contract object graphs into a hive file and
 * comparing the file's text with the expected text form. Dump and EndpointKey build that expected
 * text. Each object becomes a key whose default value names its type, each data member becomes a
 * typed value, and each list element becomes a numbered subkey. The tests also cover rewriting a
 * hive, a null member, a uint beyond int's range, and the errors reported for a missing file, a
 * file that is not a hive and a refused save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Replay.Common.Implementation.OfflineRegistry;
using Xunit;

namespace Replay.Common.Implementation.Tests.OfflineRegistry
{
    // offreg.dll is Windows'; the stubs' liboffreg.so stands in for it and keeps a hive as text.
    public class OfflineRegistryWriterTests
    {
        /// <summary>
        /// Used as list elements, so each instance becomes its own numbered subkey with Host and
        /// Port values.
        /// </summary>
        [DataContract]
        public class Endpoint
        {
            [DataMember] public string Host { get; set; }
            [DataMember] public ushort Port { get; set; }
        }

        /// <summary>
        /// Holds one member of each kind the writer maps. A string becomes sz, bool and enum become
        /// dword, long becomes qword, DateTime becomes sz in UTC ISO 8601 form, a byte array
        /// becomes hex(3) and a list becomes a subkey.
        /// </summary>
        [DataContract]
        public class AgentSettings
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public bool Enabled { get; set; }
            [DataMember] public long Quota { get; set; }
            [DataMember] public DayOfWeek Day { get; set; }
            [DataMember] public DateTime Since { get; set; }
            [DataMember] public byte[] Key { get; set; }
            [DataMember] public List<Endpoint> Endpoints { get; set; }
            /// <summary>
            /// This property has no DataMember, so it is not written even though its value is
            /// non-null.
            /// </summary>
            public string NotWritten { get; set; } = "x";
        }

        /// <summary>
        /// Because it is private, it checks that the writer also reads the members of a non-public
        /// contract.
        /// </summary>
        [DataContract]
        private class Limits
        {
            [DataMember] public string Note { get; set; }
            [DataMember] public uint Max { get; set; }
        }

        /// <summary>
        /// Builds the expected hive text for settings written at AppRecovery\Agent\Settings. It has
        /// the header with the requested version, each parent key in path order, then the values in
        /// member declaration order, with the endpoints text appended under the Endpoints subkey.
        /// Only Name is taken from settings; the other values are fixed to the ones the test
        /// writes.
        /// </summary>
        private static string Dump(AgentSettings settings, string endpoints)
        {
            var nl = Environment.NewLine;
            // Day is dword:5 because DayOfWeek.Friday is 5; Enabled true becomes 1; Key's bytes
            // 0x0a and 0xff are listed as comma-separated hex.
            return "offreg-standin 6.1" + nl + @"[AppRecovery]" + nl + @"[AppRecovery\Agent]" + nl + @"[AppRecovery\Agent\Settings]" + nl
                + "\"@\"=sz:" + typeof(AgentSettings).FullName + nl + "\"Name\"=sz:" + settings.Name + nl + "\"Enabled\"=dword:1" + nl
                + "\"Quota\"=qword:5000000000" + nl + "\"Day\"=dword:5" + nl + "\"Since\"=sz:2024-01-02T03:04:05Z" + nl + "\"Key\"=hex(3):0a,ff" + nl
                + @"[AppRecovery\Agent\Settings\Endpoints]" + nl + "\"@\"=sz:" + typeof(List<Endpoint>).FullName + nl + endpoints;
        }

        /// <summary>
        /// Builds the expected subkey for one list element, named by its zero-based index under
        /// Endpoints. Its default value is the element's type name, with Host as sz and Port as
        /// dword.
        /// </summary>
        private static string EndpointKey(int index, string host, int port)
        {
            var nl = Environment.NewLine;
            return @"[AppRecovery\Agent\Settings\Endpoints\" + index + "]" + nl + "\"@\"=sz:" + typeof(Endpoint).FullName + nl
                + "\"Host\"=sz:" + host + nl + "\"Port\"=dword:" + port + nl;
        }

        [Fact]
        public void ObjectGraphIsWrittenAsKeysAndValuesAndReplacesAnEarlierOne()
        {
            var hive = Path.GetTempFileName();
            try
            {
                // Create(6, 1) sets the hive version, which the header echoes as 6.1.
                var writer = new OfflineRegistryWriterFactory().Create(6, 1);
                var settings = new AgentSettings
                {
                    Name = "core", Enabled = true, Quota = 5000000000, Day = DayOfWeek.Friday, Since = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                    Key = new byte[] { 0x0a, 0xff }, Endpoints = new List<Endpoint> { new Endpoint { Host = "a", Port = 8006 }, new Endpoint { Host = "b", Port = 8009 } }
                };

                writer.WriteObject(hive, @"AppRecovery\Agent", "Settings", settings);
                // The endpoints are numbered 0 and 1 in list order.
                Assert.Equal(Dump(settings, EndpointKey(0, "a", 8006) + EndpointKey(1, "b", 8009)), File.ReadAllText(hive));

                settings.Name = "core2";
                // After the first endpoint is removed, b becomes index 0. Matching the whole file
                // shows the old subkey 1 is gone, so the Settings key is replaced rather than
                // merged.
                settings.Endpoints.RemoveAt(0);
                writer.WriteObject(hive, @"AppRecovery\Agent", "Settings", settings);
                Assert.Equal(Dump(settings, EndpointKey(0, "b", 8009)), File.ReadAllText(hive));
                // The writer saves to the hive path plus _new first; that file must not remain
                // after a successful write.
                Assert.False(File.Exists(hive + "_new"));
            }
            finally
            {
                File.Delete(hive);
            }
        }

        [Fact]
        public void NullMemberIsSkippedAndALargeUintIsADword()
        {
            var hive = Path.GetTempFileName();
            try
            {
                // 3000000000 exceeds int.MaxValue (2147483647) but fits a uint, so it stays a
                // dword. unchecked((int)3000000000u) is -1294967296, the same 32 bits read as
                // signed.
                new OfflineRegistryWriterFactory().Create(6, 1).WriteObject(hive, "Agent", "Limits", new Limits { Max = 3000000000 });
                // The null Note is not written; the stand-in shows the DWORD's bits as an int.
                var nl = Environment.NewLine;
                Assert.Equal("offreg-standin 6.1" + nl + "[Agent]" + nl + @"[Agent\Limits]" + nl + "\"@\"=sz:" + typeof(Limits).FullName + nl
                    + "\"Max\"=dword:" + unchecked((int)3000000000u) + nl, File.ReadAllText(hive));
            }
            finally
            {
                File.Delete(hive);
            }
        }

        [Fact]
        public void MissingOrUnreadableHiveIsReported()
        {
            var writer = new OfflineRegistryWriterFactory().Create(6, 1);
            var hive = Path.GetTempFileName();
            try
            {
                // A missing hive gives FileNotFoundException with a fixed message, before any
                // library call.
                var missing = Assert.Throws<FileNotFoundException>(() => writer.WriteObject(hive + ".none", "Agent", "Settings", new Endpoint()));
                Assert.Equal("Registry hive file has not been found.", missing.Message);

                // Text that is not a hive makes the library call fail, and the error code it
                // returns is put into the message.
                File.WriteAllText(hive, "not a hive\n");
                var error = Assert.Throws<InvalidOperationException>(() => writer.WriteObject(hive, "Agent", "Settings", new Endpoint()));
                Assert.Equal("Offline registry library call has failed with Windows error code 13.", error.Message);
            }
            finally
            {
                File.Delete(hive);
            }
        }

        [Fact]
        public void RefusedSaveReportsTheLibrarysErrorCode()
        {
            var writer = new OfflineRegistryWriterFactory().Create(6, 1);
            var hive = Path.GetTempFileName();
            // A folder where the new hive file goes: the save is refused (5, access denied).
            Directory.CreateDirectory(hive + "_new");
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => writer.WriteObject(hive, "Agent", "Settings", new Endpoint { Host = "a" }));
                Assert.Equal("Offline registry library call has failed with Windows error code 5.", error.Message);
                // GetTempFileName created the hive empty, and it is still empty, so a refused save
                // leaves the original file as it was.
                Assert.Equal(string.Empty, File.ReadAllText(hive));
            }
            finally
            {
                Directory.Delete(hive + "_new");
                File.Delete(hive);
            }
        }
    }
}
