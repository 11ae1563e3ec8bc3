namespace Replay.Common.Implementation.Utilities
{
    using System.IO;

    /// <summary>The directory resolver.</summary>
    public class DirectoryResolver : IDirectoryResolver
    {
        /// <summary>
        /// Iterates over all files in specified path
        /// </summary>
        /// <param name="path">
        /// Path to iterate
        /// </param>
        /// <param name="searchPattern">
        /// The search pattern.
        /// </param>
        /// <returns>
        /// The collection of directory items
        /// </returns>
        public string[] GetFiles(string path, string searchPattern)
        {
            // Only the top directory is searched, and the call throws if the path is missing or
            // invalid.
            return Directory.GetFiles(path, searchPattern);
        }
    }
}
