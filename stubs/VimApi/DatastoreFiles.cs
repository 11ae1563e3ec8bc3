// The vSphere stand-in's datastore files (no part of VMware's SDK): real files in one folder, laid
// out as the disk library stand-in (Replay.Common.Client's VddkApiManagementCommonClient) keeps
// them, so each opens the files the other makes. "[ds1] vm1/a.vmdk" is the file ds1/vm1/a.vmdk in
// the folder, a disk's metadata is "ds1/vm1/a.vmdk.ddb" beside it, and a folder ("[ds1] vm1/", or
// the datastore "[ds1] ") is a directory. Paths are given as VimInventory.NormalizePath makes them;
// the values are file sizes, 0 for a folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace VimApi
{
    public class DatastoreFiles : IEnumerable<KeyValuePair<string, long>>
    {
        public DatastoreFiles(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        /// <summary>A file's size (0 for a folder); setting it makes the folder, or the file with that size.</summary>
        public long this[string path]
        {
            get
            {
                return IsFolder(path) ? 0 : new System.IO.FileInfo(LocalPath(path)).Length;
            }

            set
            {
                string file = LocalPath(path);
                Directory.CreateDirectory(IsFolder(path) ? file : Path.GetDirectoryName(file));
                if (!IsFolder(path))
                {
                    using (var stream = new FileStream(file, FileMode.OpenOrCreate))
                    {
                        stream.SetLength(value);
                    }
                }
            }
        }

        public bool ContainsKey(string path)
        {
            return IsFolder(path) ? Directory.Exists(LocalPath(path)) : File.Exists(LocalPath(path));
        }

        /// <summary>Deletes a file with its metadata, or a folder with all it holds.</summary>
        public bool Remove(string path)
        {
            if (!ContainsKey(path))
            {
                return false;
            }

            if (IsFolder(path))
            {
                Directory.Delete(LocalPath(path), true);
            }
            else
            {
                File.Delete(LocalPath(path));
                File.Delete(LocalPath(path) + ".ddb");
            }

            return true;
        }

        /// <summary>Writes a disk's data, and with withMetadata its metadata, over another disk.</summary>
        public void CopyDisk(string from, string to, bool withMetadata)
        {
            File.Copy(LocalPath(from), LocalPath(to), true);
            if (withMetadata)
            {
                File.Delete(LocalPath(to) + ".ddb");
                if (File.Exists(LocalPath(from) + ".ddb"))
                {
                    File.Copy(LocalPath(from) + ".ddb", LocalPath(to) + ".ddb");
                }
            }
        }

        public IEnumerator<KeyValuePair<string, long>> GetEnumerator()
        {
            var files = new List<KeyValuePair<string, long>>();
            foreach (string datastore in Directory.Exists(Folder) ? Directory.GetDirectories(Folder) : new string[0])
            {
                string prefix = "[" + Path.GetFileName(datastore) + "] ";
                files.Add(new KeyValuePair<string, long>(prefix, 0));
                foreach (string entry in Directory.EnumerateFileSystemEntries(datastore, "*", SearchOption.AllDirectories))
                {
                    string path = prefix + entry.Substring(datastore.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    files.Add(Directory.Exists(entry) ? new KeyValuePair<string, long>(path + "/", 0) : new KeyValuePair<string, long>(path, this[path]));
                }
            }

            return files.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static bool IsFolder(string path)
        {
            return path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("] ", StringComparison.Ordinal);
        }

        private string LocalPath(string path)
        {
            Match match = Regex.Match(path, @"^\[([^\]]*)\]\s*(.*)$");
            return Path.Combine(Folder, match.Groups[1].Value, match.Groups[2].Value);
        }
    }
}
