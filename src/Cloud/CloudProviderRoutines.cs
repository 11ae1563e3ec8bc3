/*
 * Converts paths between the local directory separator and the cloud delimiter, and copies one
 * stream into another in fixed-size chunks while honouring cancellation and reporting progress.
 * The folder variants build on the plain converters and then trim or append the trailing
 * separator.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Implementation.Cloud
{
    public static class CloudProviderRoutines
    {
        public static string GetNormalizedWindowsPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return path.Replace(CloudConstants.DelimiterChar, Path.DirectorySeparatorChar);
        }
        public static string GetNormalizedWindowsFolderPath(string path)
        {
            // TrimEnd removes every trailing separator, so the result never ends with one; null or
            // empty input gives an empty string.
            return GetNormalizedWindowsPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
         public static string GetNormalizedCloudPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return path.Replace(Path.DirectorySeparatorChar, CloudConstants.DelimiterChar);
        }
        public static string GetNormalizedCloudFolderPath(string path)
        {
            if(string.IsNullOrEmpty(path)) return string.Empty;

            var result = GetNormalizedCloudPath(path);
            // The delimiter is appended only when it is missing, so repeated calls do not stack
            // delimiters.
            if(!result.EndsWith(CloudConstants.Delimiter, StringComparison.OrdinalIgnoreCase))
            {
                result = result + CloudConstants.Delimiter;
            }
            return result;
        }

        public static void ProcessData(this Stream inputStream, Stream outputStream, int bufferSize, CancellationToken token, Action<ulong> progressCallback)
        {
            int count;
            var buffer = new byte[bufferSize];
            // Cancellation is checked once before the first read and again after each read, before
            // that chunk is written.
            token.ThrowIfCancellationRequested();
            while((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                outputStream.Write(buffer, 0, count);

                if(progressCallback != null)
                {
                    // The callback gets the size of this chunk only, not a running total.
                    progressCallback((ulong)count);
                }
            }
        }
    }
}
