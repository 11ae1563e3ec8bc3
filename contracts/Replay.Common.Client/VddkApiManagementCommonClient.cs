// Stands in for the disk library management of the VMware proxy process (VMwareProxy.Service.exe,
// reached through the product's WCF client) and for VMware's disk library (VDDK) behind it, which
// can't be had. Disks are files: a disk is its data, capacity bytes long, at its path, with its
// metadata in "<path>.ddb" (one "key=value" line each, the value escaped; none while that file is
// missing). Paths on a connection with no server are local files; on a connection to a server
// "[datastore] folder/disk.vmdk" is a file under the datastores folder. A child disk starts as a
// copy of its parent's data and metadata. An open disk is locked: its folder "<path>.lck" holds a
// lock file "<handle>.lck" with the lines hostname=<this machine> and process=<this process>; a
// disk whose lock folder holds any lock file can't be deleted. A disk set is a set of open disks;
// its volumes are the partitions in the disks' partition tables (MBR or GPT, as DiscUtils reads
// them), one handle each, freed with the set; mounting only marks a volume mounted, at the mount
// point "<disk file>#<partition number>". Failures come back as the client reports them:
// WCFClientBase.ClientServerErrorException around VddkApiOperationFailedException (or
// VddkApiDeleteFailedException) around VddkApiException with the VixError code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using WCFClientBase;
using ConnectParameters = Replay.Common.Contracts.Virtualization.VddkApi.ConnectParameters;
using CreateParameters = Replay.Common.Contracts.Virtualization.VddkApi.CreateParameters;

namespace Replay.Common.Client
{
    /// <summary>
    /// All state lives in memory behind one lock. Connections, disks, disk sets and volumes take
    /// their handles from one shared counter, so within an instance a number names at most one
    /// thing. Every public member that touches the maps or the disk files holds _lock for its whole
    /// body.
    /// </summary>
    public class VddkApiManagementCommonClient : IVddkApiManagementCommonClient
    {
        /// <summary>
        /// Every sector offset and count becomes bytes through this value; for example, 2048
        /// sectors make a file of 1,048,576 bytes.
        /// </summary>
        private const ulong SectorSize = 512;

        /// <summary>
        /// Serialises the maps, the handle counter and the disk file reads and writes, so calls on
        /// one instance never overlap.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Root folder for datastore paths on remote connections; local connections never use it.
        /// </summary>
        private readonly string _datastoresFolder;
        private readonly Dictionary<long, Connection> _connections = new Dictionary<long, Connection>();
        /// <summary>
        /// Open disks by handle; each entry owns the lock file that Open writes, and Close or
        /// ExitApplication removes it.
        /// </summary>
        private readonly Dictionary<long, Disk> _disks = new Dictionary<long, Disk>();
        /// <summary>
        /// Each set keeps the very array of disk handles it was given; closing the set does not
        /// close those disks.
        /// </summary>
        private readonly Dictionary<long, long[]> _diskSets = new Dictionary<long, long[]>();
        /// <summary>
        /// Each volume records its set's handle, which CloseDiskSet uses to drop the set's volumes.
        /// </summary>
        private readonly Dictionary<long, Volume> _volumes = new Dictionary<long, Volume>();
        /// <summary>
        /// Clone ids, as GUID text, mapped to the progress they report; entries are kept for the
        /// life of the instance.
        /// </summary>
        private readonly Dictionary<string, CloneDiskResponse> _clones = new Dictionary<string, CloneDiskResponse>();
        /// <summary>
        /// Starts at 1, so 0 is never handed out; it is only incremented under _lock and never
        /// reset.
        /// </summary>
        private long _nextHandle = 1;

        /// <summary>
        /// The folder is stored as given and is read only when a remote connection resolves a
        /// datastore path.
        /// </summary>
        public VddkApiManagementCommonClient(string datastoresFolder)
        {
            _datastoresFolder = datastoresFolder;
        }

        /// <summary>
        /// With no transport modes stored, GetTransportMode later reports "nbd" for a remote
        /// connection made this way.
        /// </summary>
        public long Connect(ConnectParameters connectParameters)
        {
            return ConnectEx(bool.FalseString, null, null, connectParameters);
        }

        /// <summary>
        /// A connection is remote when ServerName is non-empty, and transportModes is kept as
        /// given, a colon-separated list that GetTransportMode reads.
        /// </summary>
        public long ConnectEx(string readOnly, string snapshotRef, string transportModes, ConnectParameters connectParameters)
        {
            lock (_lock)
            {
                long handle = _nextHandle++;
                _connections[handle] = new Connection
                {
                    IsRemote = !string.IsNullOrEmpty(connectParameters.ServerName),
                    TransportModes = transportModes
                };
                return handle;
            }
        }

        /// <summary>
        /// GetConnection runs first so that unparsable or unknown text fails with InvalidArgument,
        /// instead of Remove quietly returning false. Disks opened through this connection stay
        /// open.
        /// </summary>
        public void Disconnect(string connectionHandle)
        {
            lock (_lock)
            {
                GetConnection(connectionHandle);
                _connections.Remove(ParseHandle(connectionHandle));
            }
        }

        public void Cleanup(string shouldLog, ConnectParameters connectParameters)
        {
        }

        /// <summary>
        /// Ptr is the connection handle as text. The new data file is extended to capacity and
        /// reads as zeros; for example, CapacityInSectors 100 gives a 51,200-byte file.
        /// </summary>
        public void Create(string path, CreateParameters createParameters)
        {
            lock (_lock)
            {
                string file = GetFile(GetConnection(createParameters.Ptr), path);
                // Only an existing data file blocks creation, and nothing is written before this
                // check; a leftover .ddb alone is emptied below.
                if (File.Exists(file))
                {
                    throw Failure(VixError.FileAlreadyExists, "The file already exists: " + path);
                }

                // Creates any missing parent folders, which for a datastore path includes the
                // datastore folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = File.Create(file))
                {
                    stream.SetLength((long)(createParameters.CapacityInSectors * SectorSize));
                }

                // Puts an empty metadata file beside the data; Delete later removes both.
                WriteMetadata(file, new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// The child path is resolved on the parent's connection, so under a remote parent it must
        /// also be a datastore path. File.Copy fails when the child file already exists. The child
        /// gets the parent's metadata rewritten under its own name, and it is not opened.
        /// </summary>
        public void CreateChild(long diskHandle, string childPath, DiskType diskType)
        {
            lock (_lock)
            {
                Disk parent = GetDisk(diskHandle);
                string childFile = GetFile(parent.Connection, childPath);
                File.Copy(parent.File, childFile);
                WriteMetadata(childFile, ReadMetadata(parent.File));
            }
        }

        /// <summary>
        /// Only checks that both handles are open disks; no file or metadata changes.
        /// </summary>
        public void Attach(long parentDiskHandle, long childDiskHandle)
        {
            lock (_lock)
            {
                GetDisk(parentDiskHandle);
                GetDisk(childDiskHandle);
            }
        }

        public long Open(OpenDiskParameters openDiskParameters)
        {
            lock (_lock)
            {
                // Ptr is the connection handle as text, through which the path is resolved.
                Connection connection = GetConnection(openDiskParameters.Ptr);
                string file = GetFile(connection, openDiskParameters.Path);
                // A missing data file fails with FileNotFound before a handle is taken, so no
                // number is used up.
                if (!File.Exists(file))
                {
                    throw Failure(VixError.FileNotFound, "The file was not found: " + openDiskParameters.Path);
                }

                // The handle names the lock file, so two opens of one disk give two lock files in
                // the same folder; for example, handles 3 and 7 give 3.lck and 7.lck under
                // disk.vmdk.lck.
                long handle = _nextHandle++;
                var disk = new Disk { Connection = connection, File = file, LockFile = Path.Combine(file + ".lck", handle.ToString(CultureInfo.InvariantCulture) + ".lck") };
                Directory.CreateDirectory(Path.GetDirectoryName(disk.LockFile));
                // The Process object is disposed once its name has been read.
                using (var process = Process.GetCurrentProcess())
                {
                    File.WriteAllLines(disk.LockFile, new[] { "hostname=" + Environment.MachineName, "process=" + process.ProcessName });
                }

                // The disk is registered only after its lock file is written, so a failed write
                // leaves no entry behind.
                _disks[handle] = disk;
                return handle;
            }
        }

        /// <summary>
        /// Bad text fails in ParseHandle and an unknown handle fails in GetDisk, both before any
        /// file is touched. A disk set that lists this handle afterwards fails in GetVolumeHandles.
        /// </summary>
        public void Close(string diskHandle)
        {
            lock (_lock)
            {
                long handle = ParseHandle(diskHandle);
                Release(GetDisk(handle));
                _disks.Remove(handle);
            }
        }

        /// <summary>
        /// Returns exactly numberOfSectors × 512 bytes. For example, startSector 2 and
        /// numberOfSectors 3 read bytes 1024 to 2559. OpenData has already checked that the range
        /// lies within the file.
        /// </summary>
        public byte[] Read(long diskHandle, ulong startSector, ulong numberOfSectors)
        {
            lock (_lock)
            {
                Disk disk = GetDisk(diskHandle);
                var data = new byte[numberOfSectors * SectorSize];
                using (var stream = OpenData(disk, startSector, numberOfSectors, FileAccess.Read))
                {
                    int read, total = 0;
                    // FileStream.Read may return fewer bytes than asked for, so the loop repeats
                    // until the buffer is full; a read of 0 ends it.
                    while (total < data.Length && (read = stream.Read(data, total, data.Length - total)) > 0)
                    {
                        total += read;
                    }
                }

                return data;
            }
        }

        public void Write(long diskHandle, ulong startSector, ulong numberOfSectors, byte[] data)
        {
            lock (_lock)
            {
                // data must hold at least numberOfSectors × 512 bytes; only that many are written
                // and any bytes past them are ignored. Writes never grow the file, because
                // OpenData rejects ranges past its end.
                using (var stream = OpenData(GetDisk(diskHandle), startSector, numberOfSectors, FileAccess.Write))
                {
                    stream.Write(data, 0, (int)(numberOfSectors * SectorSize));
                }
            }
        }

        public bool DiskExists(string path, string connectionHandle)
        {
            lock (_lock)
            {
                // Checks only the data file, after resolving a datastore path on a remote
                // connection; the .ddb and lock folder don't matter.
                return File.Exists(GetFile(GetConnection(connectionHandle), path));
            }
        }

        public void Delete(string path, string connectionHandle)
        {
            lock (_lock)
            {
                string file = GetFile(GetConnection(connectionHandle), path);
                string lockFolder = file + ".lck";
                // Any *.lck file in the lock folder blocks deletion, whether this instance or
                // another process wrote it; an empty lock folder does not.
                if (Directory.Exists(lockFolder) && Directory.GetFiles(lockFolder, "*.lck").Length != 0)
                {
                    // Unlike Failure, this wraps the error in VddkApiDeleteFailedException, so the
                    // inner type separates a locked disk from other failures.
                    var error = new VddkApiException("The file is locked: " + path, VixError.FileIsLocked);
                    throw new ClientServerErrorException(error.Message, new VddkApiDeleteFailedException(error.Message, error));
                }

                // The lock check comes first, so a disk that is locked but missing reports
                // FileIsLocked.
                if (!File.Exists(file))
                {
                    throw Failure(VixError.FileNotFound, "The file was not found: " + path);
                }

                File.Delete(file);
                // File.Delete does nothing when the file is missing, so a disk without a .ddb
                // still deletes. The lock folder, if empty, is left in place.
                File.Delete(MetadataFile(file));
            }
        }

        public string[] GetMetadataKeys(long diskHandle)
        {
            lock (_lock)
            {
                // The .ddb is read fresh on each call; a disk without one gives an empty array.
                return ReadMetadata(GetDisk(diskHandle).File).Keys.ToArray();
            }
        }

        public string ReadMetadata(long diskHandle, string key)
        {
            lock (_lock)
            {
                string value;
                // Null when the key is absent, including when the disk has no .ddb at all.
                return ReadMetadata(GetDisk(diskHandle).File).TryGetValue(key, out value) ? value : null;
            }
        }

        public void WriteMetadata(long diskHandle, VddkDiskMetadata diskMetadata)
        {
            lock (_lock)
            {
                // Reads, changes and rewrites the whole .ddb under _lock. One key is added or
                // replaced and every other line is kept; for example, with keys a and b, writing
                // b=x leaves a unchanged and sets b to x.
                string file = GetDisk(diskHandle).File;
                var metadata = ReadMetadata(file);
                metadata[diskMetadata.Key] = diskMetadata.Value;
                WriteMetadata(file, metadata);
            }
        }

        public DiskInfo GetDiskInfo(long diskHandle)
        {
            lock (_lock)
            {
                // Capacity is the file's current length in whole sectors, with any remainder
                // dropped; a 1000-byte file gives 1.
                return new DiskInfo { Capacity = (ulong)new FileInfo(GetDisk(diskHandle).File).Length / SectorSize };
            }
        }

        public bool TryPrepareForAccess(AccessParameters accessParameters)
        {
            return true;
        }

        public void EndAccess(AccessParameters accessParameters)
        {
        }

        /// <summary>
        /// "file" on a connection with no server; otherwise the first transport mode asked for,
        /// "nbd" when none was.
        /// </summary>
        public string GetTransportMode(string diskHandle)
        {
            lock (_lock)
            {
                Connection connection = GetDisk(ParseHandle(diskHandle)).Connection;
                if (!connection.IsRemote)
                {
                    return "file";
                }

                // Only the first entry of the colon-separated list counts; for example,
                // "hotadd:nbd" gives "hotadd".
                return string.IsNullOrEmpty(connection.TransportModes) ? "nbd" : connection.TransportModes.Split(':')[0];
            }
        }

        public bool HandleExists(string handle)
        {
            // Only connections and open disks count. Disk set and volume handles, and text that
            // isn't an integer, give false rather than an exception.
            lock (_lock)
            {
                long value;
                return long.TryParse(handle, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                    && (_connections.ContainsKey(value) || _disks.ContainsKey(value));
            }
        }

        /// <summary>
        /// Copies the disk at once; its progress is then 100.
        /// </summary>
        public string CloneDiskFromLocalToRemote(CloneDiskFromLocalToRemoteRequest request)
        {
            lock (_lock)
            {
                // The target is always treated as a datastore path, whatever connections exist.
                // The source is a local path used as given, and File.Copy fails if the target
                // exists.
                string target = GetFile(new Connection { IsRemote = true }, request.RemoteTargetPath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(request.LocalSourcePath, target);
                // The source's .ddb travels with the copy, so the target's metadata matches the
                // source's.
                WriteMetadata(target, ReadMetadata(request.LocalSourcePath));
                // The id is a new GUID's text, separate from the handle counter.
                string id = Guid.NewGuid().ToString();
                _clones[id] = new CloneDiskResponse { Progress = 100 };
                return id;
            }
        }

        public CloneDiskResponse GetCloneDiskProgress(string id)
        {
            lock (_lock)
            {
                CloneDiskResponse response;
                // Only ids returned by CloneDiskFromLocalToRemote are known; others fail with
                // InvalidArgument. A known id returns the same response object every time.
                if (!_clones.TryGetValue(id, out response))
                {
                    throw Failure(VixError.InvalidArgument, "Unknown copy " + id);
                }

                return response;
            }
        }

        public void CancelCloneDisk(string id)
        {
        }

        public long OpenDiskSet(long[] diskHandles, bool openReadOnly)
        {
            lock (_lock)
            {
                // Every disk is checked before a set handle is taken, so one unknown disk fails
                // the whole call and nothing is recorded.
                Array.ForEach(diskHandles, diskHandle => GetDisk(diskHandle));
                long handle = _nextHandle++;
                _diskSets[handle] = diskHandles;
                return handle;
            }
        }

        public void CloseDiskSet(string diskSetHandle)
        {
            lock (_lock)
            {
                long handle = ParseHandle(diskSetHandle);
                // The set must exist; its disks stay open after it is closed.
                Find(_diskSets, handle, "disk set");
                _diskSets.Remove(handle);
                // ToList takes a copy of the matching keys first, because removing from _volumes
                // while enumerating it would throw. Mounted volumes go too.
                foreach (long volume in _volumes.Where(volume => volume.Value.DiskSet == handle).Select(volume => volume.Key).ToList())
                {
                    _volumes.Remove(volume);
                }
            }
        }

        /// <summary>
        /// Each call reads the partition tables again and hands out fresh handles, so a second call
        /// gives new handles while the first ones stay valid until the set closes. For example,
        /// disks with 2 and 3 partitions give 5 handles in disk order.
        /// </summary>
        public long[] GetVolumeHandles(long diskSetHandle)
        {
            lock (_lock)
            {
                var handles = new List<long>();
                foreach (long diskHandle in Find(_diskSets, diskSetHandle, "disk set"))
                {
                    string file = GetDisk(diskHandle).File;
                    // FileShare.ReadWrite lets streams already open on the file stay usable.
                    // Ownership.None keeps DiscUtils from disposing the stream, which the outer
                    // using disposes instead.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var disk = new DiscUtils.Raw.Disk(stream, Ownership.None))
                    {
                        PartitionTable table = disk.Partitions;
                        // Partitions is null when no partition table is recognised, and then the
                        // disk adds no volumes; partition numbers start at 1.
                        for (int partition = 1; table != null && partition <= table.Count; partition++)
                        {
                            _volumes[_nextHandle] = new Volume { DiskSet = diskSetHandle, Name = file + "#" + partition.ToString(CultureInfo.InvariantCulture) };
                            handles.Add(_nextHandle++);
                        }
                    }
                }

                return handles.ToArray();
            }
        }

        public void MountVolume(long volumeHandle, bool readOnly)
        {
            lock (_lock)
            {
                // Only sets the flag, so mounting an already mounted volume leaves it mounted.
                Find(_volumes, volumeHandle, "volume").IsMounted = true;
            }
        }

        public void DismountVolume(long volumeHandle, bool force)
        {
            lock (_lock)
            {
                // Dismounting a volume that isn't mounted is not an error.
                Find(_volumes, volumeHandle, "volume").IsMounted = false;
            }
        }

        public string GetVolumeMountPoint(long volumeHandle)
        {
            lock (_lock)
            {
                Volume volume = Find(_volumes, volumeHandle, "volume");
                // An unknown handle fails, even one whose set has since been closed.
                return volume.IsMounted ? volume.Name : null;
            }
        }

        /// <summary>
        /// The process ends: its disks are closed (their locks removed) and its handles forgotten.
        /// </summary>
        public void ExitApplication()
        {
            // Lock files of all open disks are deleted before the maps are cleared. Clone entries
            // and the handle counter remain, so handles given out later never repeat earlier ones.
            lock (_lock)
            {
                foreach (Disk disk in _disks.Values)
                {
                    Release(disk);
                }

                _disks.Clear();
                _connections.Clear();
                _diskSets.Clear();
                _volumes.Clear();
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw Failure(...) and
        /// the stack trace starts at the caller. The message is the same at all three levels.
        /// </summary>
        private static Exception Failure(ulong error, string message)
        {
            return new ClientServerErrorException(message, new VddkApiOperationFailedException(message, new VddkApiException(message, error)));
        }

        /// <summary>
        /// Uses the invariant culture with NumberStyles.Integer, so surrounding white space and a
        /// sign are allowed but separators are not. For example, " 42" parses, while "4,2" and null
        /// fail with InvalidArgument.
        /// </summary>
        private static long ParseHandle(string handle)
        {
            long value;
            if (!long.TryParse(handle, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw Failure(VixError.InvalidArgument, "Invalid handle " + handle);
            }

            return value;
        }

        /// <summary>
        /// Used for handles that arrive as text, such as Ptr fields and connectionHandle.
        /// </summary>
        private Connection GetConnection(string handle)
        {
            return GetConnection(ParseHandle(handle));
        }

        /// <summary>
        /// A shared lookup for all four handle maps; kind only shapes the message, as in "Unknown
        /// disk handle 9".
        /// </summary>
        private static T Find<T>(Dictionary<long, T> items, long handle, string kind)
        {
            T item;
            if (!items.TryGetValue(handle, out item))
            {
                throw Failure(VixError.InvalidArgument, "Unknown " + kind + " handle " + handle);
            }

            return item;
        }

        private Connection GetConnection(long handle)
        {
            return Find(_connections, handle, "connection");
        }

        private Disk GetDisk(long handle)
        {
            return Find(_disks, handle, "disk");
        }

        /// <summary>
        /// Local paths are returned as given, without checks or normalising. For example, folder
        /// D:\ds and "[store1] vm/disk.vmdk" give "D:\ds\store1\vm/disk.vmdk".
        /// </summary>
        private string GetFile(Connection connection, string path)
        {
            if (!connection.IsRemote)
            {
                return path;
            }

            int end = path.IndexOf(']');
            // The path needs a leading '[' and a ']' somewhere after it. The text between them
            // names the datastore folder, and the rest, trimmed, is the path within it.
            if (!path.StartsWith("[", StringComparison.Ordinal) || end < 0)
            {
                throw Failure(VixError.InvalidArgument, "Not a datastore path: " + path);
            }

            return Path.Combine(_datastoresFolder, path.Substring(1, end - 1), path.Substring(end + 1).Trim());
        }

        /// <summary>
        /// The range is checked in bytes before seeking. For example, startSector 10 with
        /// numberOfSectors 2 on an 11-sector (5,632-byte) file fails, because 12 × 512 = 6,144. A
        /// range ending exactly at the end of the file passes.
        /// </summary>
        private static FileStream OpenData(Disk disk, ulong startSector, ulong numberOfSectors, FileAccess access)
        {
            var stream = new FileStream(disk.File, FileMode.Open, access, FileShare.ReadWrite);
            if ((startSector + numberOfSectors) * SectorSize > (ulong)stream.Length)
            {
                // The caller's using never gets this stream, so it has to be disposed here.
                stream.Dispose();
                throw Failure(VixError.InvalidArgument, "Sectors past the end of " + disk.File);
            }

            stream.Position = (long)(startSector * SectorSize);
            return stream;
        }

        /// <summary>
        /// Deletes only this handle's lock file, then the folder if it is empty. Other handles'
        /// locks on the same disk therefore keep the folder and keep Delete blocked.
        /// </summary>
        private static void Release(Disk disk)
        {
            File.Delete(disk.LockFile);
            string folder = Path.GetDirectoryName(disk.LockFile);
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }

        private static string MetadataFile(string file)
        {
            return file + ".ddb";
        }

        /// <summary>
        /// Each line splits at its first '=' only, and the value is unescaped; for example,
        /// "label=a%20b" gives key label with value "a b". A missing .ddb yields an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadMetadata(string file)
        {
            string metadataFile = MetadataFile(file);
            return (File.Exists(metadataFile) ? File.ReadAllLines(metadataFile) : new string[0])
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(parts => parts[0], parts => Uri.UnescapeDataString(parts[1]));
        }

        private static void WriteMetadata(string file, Dictionary<string, string> metadata)
        {
            // Rewrites the whole file, one line per entry. Each value is escaped, so a line break
            // can't split an entry, and a null value is stored as empty text.
            File.WriteAllLines(MetadataFile(file), metadata.Select(entry => entry.Key + "=" + Uri.EscapeDataString(entry.Value ?? string.Empty)));
        }

        private class Connection
        {
            public bool IsRemote { get; set; }

            public string TransportModes { get; set; }
        }

        /// <summary>
        /// The connection it was opened through, used for child paths and the transport mode, plus
        /// its resolved data file and lock file.
        /// </summary>
        private class Disk
        {
            public Connection Connection { get; set; }

            public string File { get; set; }

            public string LockFile { get; set; }
        }

        /// <summary>
        /// Name is the mount point that GetVolumeMountPoint reports while IsMounted is true.
        /// </summary>
        private class Volume
        {
            public long DiskSet { get; set; }

            public string Name { get; set; }

            public bool IsMounted { get; set; }
        }
    }
}
