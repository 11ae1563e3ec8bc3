/*
 * Keeps the list of attached disk paths in one binary file under the system drive's System Volume
 * Information folder, and every call reads or rewrites that whole list. AddDisks merges in new
 * paths without duplicating stored ones, RemoveDisks drops the given paths, and GetAllDisks and
 * IsDiskAttached only read. Calls on one instance are serialized by an instance lock. Every
 * deserialization goes through a binder that admits only string lists, strings and string arrays,
 * and throws SerializationException for any other type.
 */
using Replay.Common.Contracts.HyperV.Protection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Replay.Common.Implementation.Virtualization.HyperV.Protection
{
    public class HyperVAttachedDiskStorage : IHyperVAttachedDiskStorage
    {
        /// <summary>
        /// Instance field, so two storage objects in one process do not exclude each other.
        /// </summary>
        private readonly object _accessLock = new object();
        private const string StoreDirectoryName = @"\System Volume Information\AppRecovery\AttachedDisks";
        private const string StoreFileName = "attacheddisks.dat";

        private static string StorePath
        {
            get
            {
                // The root comes from the system directory, so the store sits on the drive Windows
                // runs from.
                string pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
                string path = string.Format(
                    CultureInfo.InvariantCulture,
                    @"{0}{1}\{2}",
                    pathRoot,
                    StoreDirectoryName,
                    StoreFileName);
                string directoryPath = Path.GetDirectoryName(path);
                // Each read of StorePath creates the folder if it is absent, so File.Open below
                // never fails on a missing directory.
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                return path;
            }
        }

        public void AddDisks(IEnumerable<string> diskPaths)
        {
            lock (_accessLock)
            {
                using (var storageFile = File.Open(StorePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var formatter = new BinaryFormatter { Binder = new StringListBinder() };
                    var existingPaths = new List<string>();
                    // A zero-length file was just created or never written and is treated as an
                    // empty list.
                    if (storageFile.Length != 0)
                    {
                        // Read existing data
                        existingPaths = (List<string>)formatter.Deserialize(storageFile);
                    }

                    // Append new data
                    foreach (var diskPath in diskPaths.Except(existingPaths))
                    {
                        existingPaths.Add(diskPath);
                    }

                    // Write new data
                    storageFile.Position = 0;
                    formatter.Serialize(storageFile, existingPaths);
                }
            }
        }

        public void RemoveDisks(IEnumerable<string> diskPaths)
        {
            lock (_accessLock)
            {
                using (var storageFile = File.Open(StorePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var formatter = new BinaryFormatter { Binder = new StringListBinder() };
                    var existingPaths = new List<string>();
                    if (storageFile.Length != 0)
                    {
                        // Read existing data
                        existingPaths = (List<string>)formatter.Deserialize(storageFile);
                    }

                    // Remove provided paths
                    foreach (var diskPath in diskPaths)
                    {
                        // List.Remove drops only the first match and ignores paths that are not
                        // stored.
                        existingPaths.Remove(diskPath);
                    }

                    // Write new data
                    storageFile.Position = 0;
                    formatter.Serialize(storageFile, existingPaths);
                }
            }
        }

        public IEnumerable<string> GetAllDisks()
        {
            lock (_accessLock)
            {
                using (var storageFile = File.Open(StorePath, FileMode.OpenOrCreate, FileAccess.Read))
                {
                    if (storageFile.Length != 0)
                    {
                        var formatter = new BinaryFormatter { Binder = new StringListBinder() };
                        // Read existing data
                        return (List<string>)formatter.Deserialize(storageFile);
                    }

                    // An empty store file yields an empty list rather than null.
                    return new List<string>();
                }
            }
        }

        public bool IsDiskAttached(string diskPath)
        {
            // Exact ordinal match, so paths differing only in case or separator style count as
            // different disks.
            return GetAllDisks().Any(path => path == diskPath);
        }

        // Only allows the types the store file is expected to hold
        private sealed class StringListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // A List<string> type name is the generic name followed by the assembly-qualified
                // argument, so only this prefix is compared.
                if (typeName != null && typeName.StartsWith("System.Collections.Generic.List`1[[System.String,", StringComparison.Ordinal))
                {
                    return typeof(List<string>);
                }

                if (typeName == "System.String")
                {
                    return typeof(string);
                }

                if (typeName == "System.String[]")
                {
                    return typeof(string[]);
                }

                // Any other type stops deserialization here, so the store file can only produce
                // these string types.
                throw new SerializationException(string.Format(CultureInfo.InvariantCulture, "Unexpected type '{0}' in the attached disks store.", typeName));
            }
        }
    }
}
