namespace Replay.Common.Implementation.Metadata
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Logging;
    using NativeTypes = Replay.Common.Contracts.Win32Api.NativeTypes;

    /// <summary>
    /// Metadata path helper class.
    /// </summary>
    public class MetadataPathHelper
    {
        private readonly IWin32 _win32;

        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPathHelper"/> class.
        /// </summary>
        /// <param name="win32">Win32 API functions.</param>
        /// <param name="logger">The logger.</param>
        public MetadataPathHelper(IWin32 win32, ILogger logger)
        {
            this._win32 = win32;
            this._logger = logger;
        }

        /// <summary>
        /// Parses the path to update properties to absolute path and display absolute path when different.
        /// For example, if the volume \\h88a0c2b77-f0a9-11df-9ef8-806e6f6e6963\ is mounted at 
        /// c:\mount_point\, then a file g:\mount_point\dev_drv\mydir\myfolder\junction\myfile.txt 
        /// where junction is an NTFS junction point for folder c:\mount_point\dev_drv\myfolders\ will have its path
        /// updated to be g:\mount_point\dev_drv\myfolders\myfile.txt and the display path to 
        /// g:\mount_point\dev_drv\myfolders\junction\myfile.txt 
        /// </summary>
        /// <param name="path"> The path from SQL Server.</param>
        /// <param name="setPath"> Sets the path.</param>
        /// <param name="setDisplayPath"> Sets the display path.</param>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ByPath", Justification = "By path")]
        public void SetDisplayPathByPathName(string path, Action<string> setPath, Action<string> setDisplayPath)
        {
            // A null or empty path clears both values, with empty strings rather than nulls.
            if (string.IsNullOrEmpty(path))
            {
                SetDefaultValues(setPath, setDisplayPath);
                return;
            }

            // Only a path marked as a directory is resolved whole; any other path is split into
            // its directory and file name, and only the directory is resolved.
            var attributes = this._win32.GetFileAttributes(path);

            string directory;

            string file = string.Empty;

            if (attributes.HasFlag(NativeTypes.FileAttributes.FILE_ATTRIBUTE_DIRECTORY))
            {
                directory = path;
            }
            else
            {
                directory = Path.GetDirectoryName(path);

                file = Path.GetFileName(path);
            }

            // A bare file name such as data.mdf has no directory part, so it gets the same empty
            // defaults as a missing path.
            if (string.IsNullOrEmpty(directory))
            {
                SetDefaultValues(setPath, setDisplayPath);
                return;
            }

            // The directory is compared and combined with a trailing separator, e.g. C:\data
            // becomes C:\data\.
            if (!directory.EndsWith(@"\", StringComparison.Ordinal))
            {
                directory = directory + @"\";
            }

            // The resolved directory always feeds the path setter, so the stored path points at
            // the underlying volume even when nothing differs.
            var finalDirectory = this._win32.GetFinalPathName(directory);

            // The comparison ignores case. When the paths match, the display setter is never
            // called, so the caller keeps its current display value.
            if (!finalDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase))
            {
                // If the paths are different, update the display ParentFolderPath to be relative to the mount point, this accounts for junction points within the parent path
                setDisplayPath?.Invoke(Path.Combine(directory, file));  
            }

            // Setting always to recover to underlying volume by default
            setPath?.Invoke(Path.Combine(finalDirectory, file)); 
        }

        /// <summary>
        /// Gets the volume name for the given file name.
        /// If the file name is empty or null, or the lookup fails, writes a trace to the logger and returns null.
        /// </summary>
        /// <param name="fileName">The file name in SQL Server.</param>
        /// <param name="fileType">The file type (database, log, configuration).</param>
        /// <param name="pathType">The path type (absolute or relative).</param>
        /// <returns>The volume name (GUID) for the path name, null if no mapping found.</returns>
        public VolumeName GetVolumeNameByFileName(string fileName, string fileType, string pathType)
        {
            // Returns null for an empty name or a Win32ApiFailedException. Any other exception
            // reaches the caller.
            if (string.IsNullOrEmpty(fileName))
            {
                this._logger.Trace("{0} {1} path is null, so no volume name available", pathType, fileType);
                return null;
            }

            try
            {
                var volumeName = this._win32.GetVolumeNameForVolumeMountPoint(fileName);

                this._logger.Trace("The volume name for {0} {1} path '{2}' is {3}", pathType, fileType, fileName, volumeName);

                return volumeName;
            }
            catch (Win32ApiFailedException exc)
            {
                // Placeholders are fileType, fileName, pathType in index order, which is not the
                // order of the trace above.
                this._logger.TraceException(exc, "Failed to get {0} volume given {2} {0} path '{1}'", fileType, fileName, pathType);
            }

            return null;
        }

        /// <summary>
        /// Either setter may be null and is then skipped.
        /// </summary>
        private static void SetDefaultValues(Action<string> setPath, Action<string> setDisplayPath)
        {
            setPath?.Invoke(string.Empty);

            setDisplayPath?.Invoke(string.Empty);
        }
    }
}
