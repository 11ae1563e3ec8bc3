/*
 * Exercises file helpers: unpacking a zip archive, writing into files through transfer sessions,
 * and saving data contracts to disk and to byte arrays. Each test gets its own empty folder under
 * the temp directory, made by the constructor and removed with all its contents by Dispose. A
 * transfer session follows a fixed order: initialize on a target path to get a Guid, send chunks
 * under that Guid's string form, then finalize, either keeping or discarding what was written.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Ionic.Zip;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.Utilities.Zip;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.DataTransferManager;
using Replay.Common.Implementation.Utilities.Zip;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public sealed class FileUtilitiesTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid per instance keeps tests from sharing a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "util-" + Guid.NewGuid().ToString("N"));

        public FileUtilitiesTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [DataContract]
        public class Node
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int Port { get; set; }
        }

        /// <summary>
        /// ASCII turns each character into one byte, so the string length is the stream length the
        /// transfer counts rely on.
        /// </summary>
        private static MemoryStream Bytes(string text) => new MemoryStream(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void UnpacksAnArchiveIntoAFolder()
        {
            var archive = Path.Combine(_dir, "drivers.zip");
            using (var zip = new ZipFile())
            {
                // The entry sits in a subfolder, so the check below also shows that unpacking
                // recreates folders inside the target.
                zip.AddEntry("inf/net.inf", "[Version]");
                zip.Save(archive);
            }
            var target = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

            IZipUnpacker unpacker = new ZipUnpacker();
            unpacker.UnpackArchive(archive, target);
            var files = new DirectoryResolver().GetFiles(Path.Combine(target, "inf"), "*.inf");
            Assert.Equal("[Version]", File.ReadAllText(Assert.Single(files)));

            var broken = Path.Combine(_dir, "broken.zip");
            File.WriteAllText(broken, "not a zip archive");
            // Bytes that are not a zip archive surface as BrokenArchiveException.
            Assert.Throws<BrokenArchiveException>(() => unpacker.UnpackArchive(broken, target));
        }

        [Fact]
        public void WritesSessionsIntoTargetFiles()
        {
            var target = Path.Combine(_dir, "queue.bin");
            var other = Path.Combine(_dir, "other.bin");
            File.WriteAllText(target, "stale old contents");
            using (IDataTransferManager manager = new DataTransferManager())
            {
                var id = manager.InitializeDataTransferSession(target).ToString();
                // While a session for this path is open, a second request for the same path gets
                // Guid.Empty instead of a second session.
                Assert.Equal(Guid.Empty, manager.InitializeDataTransferSession(target));
                manager.TransferData(id, 3, Bytes("abc"));
                // Only the requested count is taken from the stream: 2 bytes of "de!" give "de",
                // so the file ends as "abcde".
                manager.TransferData(id, 2, Bytes("de!"));
                manager.FinalizeDataTransferSession(id, false);
                // The file holds only the new bytes, so the session replaced the stale contents
                // rather than appending.
                Assert.Equal("abcde", File.ReadAllText(target));

                var dropped = manager.InitializeDataTransferSession(other).ToString();
                manager.TransferData(dropped, 1, Bytes("x"));
                // Finalizing with true discards the session's output and removes the file it
                // created.
                manager.FinalizeDataTransferSession(dropped, true);
                Assert.False(File.Exists(other));
            }
        }

        [Fact]
        public void UnknownSessionsAndShortStreamsFail()
        {
            using (var manager = new DataTransferManager())
            {
                var unknown = Guid.NewGuid().ToString();
                var error = Assert.Throws<InvalidOperationException>(() => manager.TransferData(unknown, 1, Bytes("a")));
                // The error names the unknown session id; an id that is not a Guid fails with the
                // same exception type, and finalizing an unknown id does not throw.
                Assert.Contains(unknown, error.Message);
                Assert.Throws<InvalidOperationException>(() => manager.TransferData("no-guid", 1, Bytes("a")));
                manager.FinalizeDataTransferSession(unknown, true);

                // A stream that ends early closes the session and deletes what it wrote.
                var target = Path.Combine(_dir, "short.bin");
                var id = manager.InitializeDataTransferSession(target).ToString();
                manager.TransferData(id, 1, Bytes("a"));
                // 5 bytes are requested but the stream holds only 2.
                Assert.Throws<EndOfStreamException>(() => manager.TransferData(id, 5, Bytes("bc")));
                Assert.False(File.Exists(target));
                Assert.Throws<InvalidOperationException>(() => manager.TransferData(id, 1, Bytes("a")));
            }
        }

        [Fact]
        public void SerialisesDataContractsToDiskAndBytes()
        {
            var path = Path.Combine(_dir, "node.xml");
            DataContractSerialization.ContractObjectToDisk(new Node { Name = "a-long-node-name", Port = 1 }, path);
            // The second, shorter object overwrites the first; reading back works only if no bytes
            // of the longer first document are left behind.
            DataContractSerialization.ContractObjectToDisk(new Node { Name = "core", Port = 8006 }, path);
            var fromDisk = DataContractSerialization.ContractObjectFromDisk<Node>(path);
            Assert.Equal(("core", 8006), (fromDisk.Name, fromDisk.Port));

            var bytes = DataContractSerialization.ContractObjectToByteArray(fromDisk);
            // The size helper reports exactly the length of the serialized byte array.
            Assert.Equal(bytes.Length, DataContractSerialization.GetContractObjectDataSize(fromDisk));
            var fromBytes = DataContractSerialization.ByteArrayToContractObject<Node>(bytes);
            Assert.Equal(("core", 8006), (fromBytes.Name, fromBytes.Port));
        }
    }
}
