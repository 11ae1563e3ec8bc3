/*
 * Fakes the Win32 file and raw-IO calls behind a volume using real temp files and directories.
 * Reader and Writer build native IO mocks whose operations run through Io, which opens the file
 * afresh on each call. Files wires CreateOrOpenFileForReadWrite, DeleteFile and FindFiles on a
 * caller-owned IWin32 mock. It collects every stream it opens so that disposing the returned
 * Closer closes them all. The caller must keep the returned object and dispose it before deleting
 * the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Win32Api.NativeTypes;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    /// <summary>The Windows side of a volume, over temp files and directories.</summary>
    internal static class VolumeFakes
    {
        /// <summary>A raw reader of a file, with the cluster extents it reports.</summary>
        public static INativeIOReader Reader(string path, params ClusterExtent[] extents)
        {
            var reader = new Mock<INativeIOReader>();
            reader.Setup(r => r.StartRead(It.IsAny<IBuffer<byte>>(), It.IsAny<uint>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => Io(path, FileAccess.Read, b, at, offset, length));
            // GetExtents returns exactly the extents passed in, an empty array if none were given.
            reader.Setup(r => r.GetExtents()).Returns(extents);
            return reader.Object;
        }

        public static INativeIOWriter Writer(string path)
        {
            var writer = new Mock<INativeIOWriter>();
            writer.Setup(w => w.StartWrite(It.IsAny<IBuffer<byte>>(), It.IsAny<uint>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => Io(path, FileAccess.Write, b, at, offset, length));
            return writer.Object;
        }

        /// <summary>
        /// CreateOrOpenFileForReadWrite, FindFiles and DeleteFile over the real directory tree. Mono's
        /// FileStream leaves a handle it is given open, so the files opened stay open (shared) until
        /// the result is disposed.
        /// </summary>
        public static IDisposable Files(Mock<IWin32> win32)
        {
            // Shared with the Closer returned below; every handle handed out stays owned by a
            // stream in this list.
            var opened = new List<FileStream>();
            win32.Setup(w => w.CreateOrOpenFileForReadWrite(It.IsAny<string>(), It.IsAny<uint>(), It.IsAny<CreationDisposition>()))
                .Returns((string path, uint share, CreationDisposition disposition) =>
                {
                    // OpenExisting opens the file, and every other disposition creates or
                    // truncates it; the share argument passed in is ignored in favour of ReadWrite
                    // | Delete, so other readers and DeleteFile still work while the handle is
                    // open.
                    var stream = new FileStream(path, disposition == CreationDisposition.OpenExisting ? FileMode.Open : FileMode.Create,
                        FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                    opened.Add(stream);
                    // Only the handle leaves this method; the stream stays referenced in the list
                    // until the Closer disposes it.
                    return stream.SafeFileHandle;
                });
            win32.Setup(w => w.DeleteFile(It.IsAny<string>())).Callback((string path) => File.Delete(path));
            win32.Setup(w => w.FindFiles(It.IsAny<string>(), It.IsAny<Action<Win32FindData>>()))
                .Callback((string directory, Action<Win32FindData> action) =>
                {
                    // The listing starts with "." and "..", as a real directory search does, so
                    // code under test has to skip them.
                    action(new Win32FindData { FileName = ".", FileAttributes = FileAttributeFlags.Directory });
                    action(new Win32FindData { FileName = "..", FileAttributes = FileAttributeFlags.Directory });
                    foreach (var entry in Directory.GetFileSystemEntries(directory))
                    {
                        // Entries are listed in whatever order Directory.GetFileSystemEntries
                        // returns them; plain files get attribute 0 rather than any normal-file
                        // flag.
                        action(new Win32FindData
                        {
                            FileName = Path.GetFileName(entry),
                            FileAttributes = Directory.Exists(entry) ? FileAttributeFlags.Directory : 0,
                            CreationTime = FileTime(File.GetCreationTime(entry)),
                            LastWriteTime = FileTime(File.GetLastWriteTime(entry)),
                        });
                    }
                });
            return new Closer(opened);
        }

        /// <summary>
        /// Disposes every stream Files opened, in open order.
        /// </summary>
        private sealed class Closer : IDisposable
        {
            private readonly List<FileStream> _opened;

            public Closer(List<FileStream> opened)
            {
                _opened = opened;
            }

            public void Dispose() => _opened.ForEach(s => s.Dispose());
        }

        private static FILETIME FileTime(DateTime time)
        {
            // ToFileTime gives 100-nanosecond ticks since 1601 in UTC, the FILETIME unit.
            long ticks = time.ToFileTime();
            // The 64-bit tick count is split into two 32-bit halves: ticks 0x1_0000_0002 gives low
            // 2 and high 1.
            return new FILETIME { dwLowDateTime = (uint)ticks, dwHighDateTime = (uint)(ticks >> 32) };
        }

        /// <summary>
        /// Reads or writes at buffer StartingOffset + at. A read reports the bytes actually read; a
        /// write reports the requested length. The file must already exist because of
        /// FileMode.Open.
        /// </summary>
        private static Task<NativeIOOp> Io(string path, FileAccess access, IBuffer<byte> buffer, uint at, ulong offset, ulong length)
        {
            using (var file = new FileStream(path, FileMode.Open, access))
            {
                file.Position = (long)offset;
                if (access == FileAccess.Read)
                {
                    length = (ulong)file.Read(buffer.Block, (int)(buffer.StartingOffset + at), (int)length);
                }
                else
                {
                    file.Write(buffer.Block, (int)(buffer.StartingOffset + at), (int)length);
                }
            }

            return Task.FromResult(new NativeIOOp { Buffer = buffer, Offset = offset, Length = length });
        }
    }
}
