/*
 * Static string helpers for paths: adding or stripping trailing separators, taking a path relative
 * to a root, adding the long-path prefix, splitting off a directory or file name, and checking
 * path syntax. GetRelativePath relies on RemoveDirPathSeparator, and GetDirectoryFromPath relies
 * on GetFileFromPath, so changing either inner helper changes the outer result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Localization.Base.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.PathExtensions
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces",
        Justification = "Sounds like somebody has a case of the Shouldnas")]
    public static class PathExtensions
    {
        const string UncPathPrefix = @"\\";
        const string UncLocalPathPrefix = @"\\?\";

        /// <summary>
        /// Trims whitespace, then keeps the separator style the path already uses: "C:/a" gives
        /// "C:/a/" and "C:\a" gives "C:\a\". Input already ending in either separator comes back
        /// only trimmed.
        /// </summary>
        public static string AppendDirPathSeparator(this string path)
        {
            string directorySeparator, altDirectorySeparator;
            directorySeparator = Path.DirectorySeparatorChar.ToString(CultureInfo.CurrentCulture);
            altDirectorySeparator = Path.AltDirectorySeparatorChar.ToString(CultureInfo.CurrentCulture);

            path = path.Trim();

            if (path.EndsWith(directorySeparator, StringComparison.OrdinalIgnoreCase))
                return path;

            if (path.EndsWith(altDirectorySeparator, StringComparison.OrdinalIgnoreCase))
                return path;

            if (path.Contains(altDirectorySeparator))
                return path + altDirectorySeparator;

            return path + directorySeparator;
        }

        public static string RemoveDirPathSeparator(this string path)
        {
            // Strips every trailing separator of both kinds, so "C:\a\/" becomes "C:\a" and "C:\"
            // becomes "C:".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetRelativePath(string rootPath, string fullPath)
        {
            rootPath = RemoveDirPathSeparator(rootPath);
            fullPath = RemoveDirPathSeparator(fullPath);

            // The root must be followed by a separator, so root "C:\a" does not match "C:\ab".
            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
                || (fullPath.Length > rootPath.Length && fullPath[rootPath.Length] != '\\' && fullPath[rootPath.Length] != '/'))
            {
                throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture,
                    "Could not find root path '{0}' in full path '{1}' when calculating relative path.",
                    rootPath, fullPath));
            }

            // The +1 skips the separator after the root, so root "C:\a\" and full path "C:\a\b"
            // give "b". Identical paths give an empty string.
            return fullPath.Length > rootPath.Length ? fullPath.Substring(rootPath.Length + 1) : string.Empty;
        }

        public static string ToUncPath(this string path)
        {
            // A path that already starts with two backslashes, such as a UNC share or a "\\?\"
            // path, is left unchanged. "C:\x" becomes "\\?\C:\x".
            return path.StartsWith(UncPathPrefix, StringComparison.OrdinalIgnoreCase) ? path : UncLocalPathPrefix + path;
        }

        public static string GetDirectoryFromPath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var filename = GetFileFromPath(path);
            var root = Alphaleonis.Win32.Filesystem.Path.GetPathRoot(path);

            // Takes the text between the root and the file name. For "C:\data\f.txt", the root
            // length is 3 and the file starts at index 8, so this gives "data\" and then "data". A
            // last segment without a dot counts as a directory, so "C:\data\logs" gives
            // "data\logs".
            var dir = !string.IsNullOrWhiteSpace(filename)
                          ? path.Substring(root.Length,
                                           path.LastIndexOf(filename, StringComparison.CurrentCultureIgnoreCase) -
                                           root.Length)
                          : path.Substring(root.Length, path.Length - root.Length);

            return Alphaleonis.Win32.Filesystem.Path.RemoveTrailingDirectorySeparator(dir);
        }

        public static string GetFileFromPath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var filename = Alphaleonis.Win32.Filesystem.Path.GetFileName(path);
            // Only a last segment containing a dot counts as a file name, so "C:\dir\README"
            // yields an empty string.
            if (!string.IsNullOrWhiteSpace(filename) && filename.Contains('.'))
                return filename;

            return string.Empty;
        }

        public static bool CheckPath(string path)
        {
            // Each backslash-separated segment must not start with a backslash or whitespace and
            // must not end with whitespace. Directory segments reject \ / : ? " < > | *, while the
            // last segment allows ? and *. Because ':' is rejected, a path such as "C:\x" does not
            // match.
            return Regex.IsMatch(path, @"^((?=[^\\\s])[^\\\/:?""<>|\*]+(?<=[^\\\s])(\\))*((?=[^\\\s])[^\\\/:""<>|]+(?<=[^\\\s]))$");
        }
    }
}
