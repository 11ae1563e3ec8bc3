/*
 * Maps UNC paths to local drive letters, or only authenticates against them, and probes write
 * access, all through the injected INetworkDriveHelper. Every path first goes through
 * ParseNetworkPath, which validates it and splits it into the share root and the rest. User names
 * without a domain are prefixed with the server name taken from the path. Mapping picks the
 * highest free drive letter, maps the share root and rebuilds the local path from the drive plus
 * the rest. Known Win32 error codes become InvalidOperationException or
 * MultipleConnectionsException, while write checks run under a lock and create, then delete, a
 * test folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.NetworkAccess;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using MultipleConnectionsException = Replay.Common.Contracts.NetworkAccess.MultipleConnectionsException;

namespace Replay.Common.Implementation.NetworkAccess
{
    /// <summary>
    /// Takes care of maps a network path to a local drive and authenticating  user credentials against this path
    /// </summary>
    public class NetworkShareMapper : INetworkShareMapper
    {
        /// <summary>
        /// Name of the subfolder that HasWritePermissions creates under an existing target folder
        /// and removes again.
        /// </summary>
        private const string TestFolderName = "wrtest";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly INetworkDriveHelper _networkDriveHelper;

        /// <summary>
        /// Instance lock that keeps HasWritePermissions calls on the same mapper from mapping and
        /// creating test folders at the same time.
        /// </summary>
        private readonly object _syncCheckWritePermissions = new object();
        /// <summary>
        /// Win32 codes matched against NativeErrorCode in MapNetworkPathToLocalDriveInternal; 86
        /// and 1326 are handled alike as a credential failure.
        /// </summary>
        public const int ErrorInvalidPassword = 86;
        public const int ErrorUnknownUserOrBadPassword = 1326;
        public const int ErrorSessionCredentialConflict = 1219;  // multiple connections to server

        /// <summary>
        /// The Networkshare mapper's constructor.
        /// </summary>
        public NetworkShareMapper(INetworkDriveHelper networkDriveHelper)
        {
            _networkDriveHelper = networkDriveHelper;
        }

        /// <summary>
        /// Parses the path as a Uri and reports Uri.IsUnc, so "\\server\share\dir" gives true and
        /// "C:\data" gives false. Any parse failure, including a null or relative path, becomes an
        /// ArgumentException with the localized message.
        /// </summary>
        public bool IsNetworkPath(string path)
        {
            bool result;
            try
            {
                var uri = new Uri(path);
                result = uri.IsUnc;
            }
            catch (Exception)
            {
                throw new ArgumentException(NetworkAccessLocalization.InvalidPath);
            }

            return result;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MapNetworkPathToLocalDrive", Justification = "It's a diagnostic message")]
        public string MapNetworkPathToLocalDrive(string networkPath, string userName, string password)
        {
            using (NDC.Push("MapNetworkPathToLocalDrive({0})", networkPath))
            {
                // The drive is chosen before mapping starts; when all letters are taken,
                // FindAvailableDriveLetter throws InvalidOperationException and nothing is mapped.
                string localDrive = FindAvailableDriveLetter();
                return MapNetworkPathToLocalDriveInternal(networkPath, userName, password, localDrive);
            }
        }

        /// <summary>
        /// Authenticate a user against the network path senario 
        /// In this sceanrio the network path is not going to be mapped to local drive
        /// </summary>
        public void AuthenticateNetworkPath(string networkPath, string userName, string password)
        {
            // A null local drive makes MapDrive create the connection without a drive letter. The
            // String.Empty result is discarded, so success shows only as the absence of an
            // exception.
            MapNetworkPathToLocalDriveInternal(networkPath, userName, password, null);
        }

        /// <summary>
        /// Unmaps a network path from a local drive
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "UnmapNetworkPath", Justification = "It's a diagnostic message")]
        public bool UnmapNetworkPath(string localPath)
        {
            using (NDC.Push("UnmapNetworkPath({0})", localPath))
            {
                _logger.Debug("Unmapping network path '{0}'", localPath);

                try
                {
                    // localPath may be the entire file system path e.g. "Z:\fs00\virtualization", so we need to unmap only "Z:" part
                    string localDriveSpec = Path.GetPathRoot(localPath);
                    if (!String.IsNullOrEmpty(localDriveSpec))
                    {
                        // Cuts the root down to the drive spec. For "Z:\fs00\virtualization" the
                        // root is "Z:\", the colon is at index 1, and "Z:" remains. A UNC root
                        // such as "\\server\share" has no colon and passes unchanged.
                        int colonPos = localDriveSpec.LastIndexOf(':');
                        if (colonPos > 0)
                        {
                            localDriveSpec = localDriveSpec.Substring(0, colonPos + 1);
                        }
                    }

                    // Path.GetPathRoot gives null for a null path, in which case the raw argument
                    // is used; the unmap is always forced.
                    _networkDriveHelper.UnmapDrive(localDriveSpec ?? localPath, true);

                    _logger.Debug("Unmap completed successfully");
                }
                catch (Win32Exception e)
                {
                    _logger.WarnException(e, "Failed to unmap network drive '{0}'", localPath);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks whether the provide user credential has write permissions for the given share
        /// </summary>
        public bool HasWritePermissions(string networkPath, string userName, string password)
        {
            string shareName;
            string pathWithinShare;
            // Called for validation and for the share root; an invalid UNC path throws
            // ArgumentException before the lock is taken.
            ParseNetworkPath(networkPath, out shareName, out pathWithinShare);

            // create the test path for verifying if user credential have write permissions
            string testPath = Path.Combine(networkPath, TestFolderName);

            DirectoryInfo testFolder = null;
            lock (_syncCheckWritePermissions)
            {
                try
                {
                    // map the specific share because mapping to null does'nt take effect
                    _networkDriveHelper.MapDrive(shareName, null, GetFullyQualifiedNetworkUserName(networkPath, userName), password);
                    // If "\\server\share\out" exists, "\\server\share\out\wrtest" is created;
                    // otherwise the target folder itself is created. Failure in either case counts
                    // as no write access, and whatever was created is removed in finally.
                    testFolder = Directory.Exists(networkPath) ? Directory.CreateDirectory(testPath) : Directory.CreateDirectory(networkPath);

                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // Access-denied and other I/O failures while creating the folder mean no write
                    // permission. A Win32Exception from MapDrive is not caught here and
                    // propagates.
                    return false;
                }
                catch (IOException)
                {
                    return false;
                }
                finally
                {
                    // Runs after the return value is set. testFolder is still null when creation
                    // failed, and then nothing is deleted.
                    DeleteFolderIgnoringErrors(testFolder);
                }
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MapNetworkPathToLocalDriveInternal", Justification = "It's a diagnostic message")]
        private string MapNetworkPathToLocalDriveInternal(string networkPath, string userName, string password, string localDrive)
        {
            using (NDC.Push("MapNetworkPathToLocalDriveInternal({0})", networkPath))
            {
                _logger.Debug("Mapping network path '{0}' to a local drive", networkPath);

                string shareName;
                string pathWithinShare;
                // Validates and splits the path; for example, "\\server\share\dir\sub" gives share
                // "\\server\share" and "dir\sub". Only the share root is mapped.
                ParseNetworkPath(networkPath, out shareName, out pathWithinShare);

                _logger.Debug("Parsed network path into components share={0}, path={1}", shareName, pathWithinShare);

                string fullyQualifiedUserName = null;
                try
                {
                    // Computed inside the try so that its exceptions, such as a failed Uri parse,
                    // are logged by the general handler below.
                    fullyQualifiedUserName = GetFullyQualifiedNetworkUserName(networkPath, userName);
                    _networkDriveHelper.MapDrive(shareName, localDrive, fullyQualifiedUserName, password);
                }
                catch (Win32Exception e)
                {
                    // Specific handling for know errors
                    switch (e.NativeErrorCode)
                    {
                        // Both bad-credential codes are wrapped in an InvalidOperationException
                        // with a localized message suggesting a domain name. The original
                        // Win32Exception is kept as the inner exception.
                        case ErrorInvalidPassword:
                        case ErrorUnknownUserOrBadPassword:
                            var wrapper = new InvalidOperationException(
                                string.Format(
                                    // in case the userpassord occurred in Windows Server 2003 old errorcode 1326 is return
                                    // in case the userpassord occurred in Windows Server 2008 R2 new errorcode 86 is return
                                    NetworkAccessLocalization.Culture,
                                    "{0}.{1}{2}",
                                    NetworkAccessLocalization.UserOrPasswordError,
                                    Environment.NewLine,
                                    NetworkAccessLocalization.SpecifyDomainName),
                                    e);
                            _logger.ErrorException(
                                wrapper,
                                "Error mapping share '{0}' to local drive '{1}' using '{2}' username",
                                shareName, localDrive, fullyQualifiedUserName);
                            throw wrapper;
                        // 1219 is rethrown as MultipleConnectionsException, a type distinct from
                        // the credential failure above.
                        case ErrorSessionCredentialConflict:
                            _logger.ErrorException(
                                e,
                                "Multiple connections error occurred while trying to map share {0} using '{1}' username",
                                shareName, fullyQualifiedUserName);
                            throw new MultipleConnectionsException(
                                NetworkAccessLocalization.MultipleConnectionsErrorMessage,
                                e);
                        default:
                            _logger.ErrorException(e, "Error mapping share '{0}' to local drive '{1}'", shareName, localDrive);
                            // Any other Win32 code is rethrown unchanged after logging.
                            throw;
                    }

                }
                catch (Exception e)
                {
                    // Only non-Win32 exceptions land here. Exceptions thrown from the
                    // Win32Exception handler above are not caught by this sibling clause, so each
                    // failure is logged once.
                    _logger.ErrorException(e, "Error mapping share '{0}' to local drive '{1}'", shareName, localDrive);
                    throw;
                }

                // A null or empty localDrive means authenticate-only mode, which falls through to
                // return String.Empty.
                if (!String.IsNullOrEmpty(localDrive))
                {
                    string localPath;
                    if (!string.IsNullOrEmpty(pathWithinShare))
                    {
                        // sometimes pathWithinShare contain absolut path (start with '\\')
                        string relativePath = pathWithinShare;
                        if (pathWithinShare.StartsWith("\\", StringComparison.OrdinalIgnoreCase))
                        {
                            relativePath = relativePath.Substring(1);
                        }
                        // Drive "Z:" and "dir\sub" give "Z:\dir\sub". The leading backslash is
                        // stripped first, because Path.Combine would treat "\dir" as rooted and
                        // drop the drive.
                        localPath = Path.Combine(localDrive + "\\", relativePath);
                    }
                    else
                    {
                        // With no path inside the share, the drive root itself, such as "Z:\", is
                        // returned.
                        localPath = localDrive + "\\";
                    }

                    _logger.Debug("Successfully mapped path.  Local path is '{0}'", localPath);

                    return localPath;
                }

                _logger.Debug("Successfully authenticated network path '{0}'", networkPath);
                return String.Empty;
            }
        }


        private static void ParseNetworkPath(string networkPath, out string shareName, out string pathWithinShare)
        {
            try
            {
                // The helper's ArgumentException is rewrapped with the localized not-a-UNC-path
                // message, naming networkPath as the parameter.
                UriSyntaxVerificationHelper.VerifyNetworkPath(networkPath);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException(SafeFormatter.Format(
                   NetworkAccessLocalization.Culture,
                    NetworkAccessLocalization.TheSpecifiedPathIsNotUncPath,
                    e.Message), "networkPath");
            }

            // For "\\server\share\dir\sub" the root is "\\server\share", and skipping one more
            // character drops the separator. A trailing backslash, as in "\\server\share\", leaves
            // an empty string, which callers treat like null.
            shareName = Path.GetPathRoot(networkPath);
            if (networkPath.Length > shareName.Length)
            {
                pathWithinShare = networkPath.Substring(shareName.Length + 1); // without final backslash '\'
            }
            else
            {
                pathWithinShare = null;
            }
        }


        /// <summary>
        /// Finds the first available letter to use as a drive letter
        /// </summary>
        private static string FindAvailableDriveLetter()
        {
            // GetLogicalDrives returns roots such as "C:\", so only the first character matters in
            // the comparison below.
            string[] usedDrives = Environment.GetLogicalDrives();

            // Scans from z down to a, so the highest free letter wins, such as "Z:" when it is
            // unused. The result has no trailing backslash.
            for (char letter = 'z'; letter >= 'a'; letter--)
            {
                if (!usedDrives.Any(x => x.StartsWith(letter.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)))
                {
                    return letter + ":";
                }
            }

            throw new InvalidOperationException(NetworkAccessLocalization.ThereAreNoDriveLettersAvailableForMapping);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This method has just to log the error, if any")]
        private static void DeleteFolderIgnoringErrors(DirectoryInfo directory)
        {
            // Null means HasWritePermissions created nothing.
            if (directory == null)
            {
                return;
            }

            // Captured before deletion for the log message.
            string fullPathForLogging = directory.FullName;
            try
            {
                // Deletes recursively. Any failure is only logged at debug level, so it cannot
                // replace the result HasWritePermissions returns from its finally.
                directory.Delete(true);
            }
            catch (Exception exc)
            {
                _logger.DebugException(exc, "Failed to delete folder {0}. This is a rare but expected problem.", fullPathForLogging);
            }
        }

        private static string GetFullyQualifiedNetworkUserName(string networkPath, string userName)
        {
            if (String.IsNullOrEmpty(networkPath))
            {
                throw new ArgumentNullException(NetworkAccessLocalization.TheSpecifiedPathIsNullOrEmpty);
            }

            // A non-URI path throws UriFormatException here; a null userName is returned as is.
            var uri = new Uri(networkPath);
            if (uri.IsUnc
                && userName != null)
            {
                // Removes every ".\", so a local-account form like ".\admin" becomes "admin" and
                // is then qualified with the server.
                userName = userName.Replace(".\\", String.Empty);
                if (!userName.Contains('\\'))
                {
                    // Captures the text between the leading double backslash and the next
                    // backslash: "\\server\share" with "admin" yields "server\admin". Names that
                    // already contain a backslash, such as "DOMAIN\admin", are left unchanged.
                    var match = Regex.Match(networkPath, @"\\\\(.*?)\\");
                    if (match.Success)
                    {
                        userName = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", match.Groups[1].Value, userName);
                    }
                }
            }

            return userName;
        }
    }
}
