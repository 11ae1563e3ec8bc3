/*
 * Builds the full path of one driver file by joining a working directory, a source disk path, a
 * subdirectory and a file name, and keeps the platform the file is meant for. Exists checks that
 * path on disk again on every read, so the result can change between calls.
 */
namespace Replay.Common.Implementation.DriverPackageValidation {
    using System;
    using System.IO;
    using Replay.Common.Contracts.BootCdBuilder;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// <see cref="IDriverFile"/> implementation
    /// </summary>
    public class DriverFile : IDriverFile {
        public string Path {
            get; private set;
        }

        public bool Exists {
            get {
                return File.Exists(Path);
            }
        }

        public PeFilePlatform SupportedPlatform {
            get; private set;
        }

        public DriverFile(
            string workingDirectory,
            string sourceDiskPath,
            string sourceDiskFileSubdirectory,
            string sourceDiskFileName,
            PeFilePlatform platform) {

            // Each part loses its outer backslashes first, because Path.Combine drops every
            // earlier part when a later one starts with a separator. For example, "C:\work\",
            // "\disk1", "x86\" and "a.sys" give "C:\work\disk1\x86\a.sys".
            workingDirectory = RemoveSurroundingSlashes(workingDirectory);
            sourceDiskPath = RemoveSurroundingSlashes(sourceDiskPath);
            sourceDiskFileSubdirectory = RemoveSurroundingSlashes(sourceDiskFileSubdirectory);
            sourceDiskFileName = RemoveSurroundingSlashes(sourceDiskFileName);

            this.Path = System.IO.Path.Combine(
                workingDirectory,
                sourceDiskPath,
                sourceDiskFileSubdirectory,
                sourceDiskFileName);
            this.SupportedPlatform = platform;
        }

        /// <summary>
        /// TrimStart and TrimEnd remove every leading or trailing backslash, not just one, so
        /// "\\x86\\" becomes "x86". Forward slashes are kept, an empty string comes back empty, and
        /// a null input throws.
        /// </summary>
        private static string RemoveSurroundingSlashes(string inputString) {
            string result = inputString;

            if (result.StartsWith("\\", StringComparison.OrdinalIgnoreCase)) {
                result = result.TrimStart('\\');
            }

            if (result.EndsWith("\\", StringComparison.OrdinalIgnoreCase)) {
                result = result.TrimEnd('\\');
            }

            return result;
        }
    }
}
