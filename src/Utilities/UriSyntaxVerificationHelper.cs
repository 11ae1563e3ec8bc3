using System;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Checks the syntax of paths given as text.
    /// </summary>
    public static class UriSyntaxVerificationHelper
    {
        /// <summary>
        /// Throws ArgumentException, whose message is the path, unless the path is a UNC path
        /// such as \\host\share.
        /// </summary>
        public static void VerifyNetworkPath(string networkPath)
        {
            Uri uri;
            if (string.IsNullOrEmpty(networkPath) || !Uri.TryCreate(networkPath, UriKind.Absolute, out uri) || !uri.IsUnc)
            {
                throw new ArgumentException(networkPath ?? string.Empty);
            }
        }
    }
}
