namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Provides a light weight path store.
    /// </summary>
    public class EsxFileLocation
    {
        /// <summary>
        /// Gets or sets the folder path.
        /// </summary>
        /// <example>[Datastore1] SampleVm/</example>
        public string FolderPath { get; set; }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        /// <example>SampleVm.vmdk</example>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        public ulong Size { get; set; }

        /// <summary>
        /// Gets or sets the friendly file name if provided.
        /// </summary>
        public string FriendlyFileName { get; set; }

        /// <summary>
        /// Gets the folder path joined with the filename.
        /// </summary>
        /// <example>[Datastore1] SampleVm/SampleVm.vmdk</example>
        public string FullPath
        {
            get
            {
                // Only trailing spaces are ignored when picking the separator; the untrimmed
                // FolderPath is still used in the result.
                var path = FolderPath.TrimEnd(' ');
                // A bare datastore root takes a space before the file, for example "[Datastore1]"
                // plus "a.vmdk" gives "[Datastore1] a.vmdk".
                if (path.EndsWith("]", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0} {1}", FolderPath, FileName);
                }

                // Avoids a doubled slash: "[Datastore1] SampleVm/" plus "SampleVm.vmdk" gives
                // "[Datastore1] SampleVm/SampleVm.vmdk".
                if (path.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0}{1}", FolderPath, FileName);
                }

                // A folder without a trailing slash gets one inserted. A null FolderPath throws
                // when it is trimmed above.
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", FolderPath, FileName);
            }
        }
    }
}
