using System.IO;
using System.Security.AccessControl;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Grants file system rights on files and directories.
    /// </summary>
    public static class PermissionsHelper
    {
        /// <summary>
        /// Adds an access rule for the identity to the directory or file at the path. Inheritance
        /// and propagation apply to directories only.
        /// </summary>
        public static void AddPermissions(string path, string identity, FileSystemRights rights, AccessControlType accessControlType,
            PropagationFlags propagationFlags, InheritanceFlags inheritanceFlags)
        {
            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                var security = directory.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(identity, rights, inheritanceFlags, propagationFlags, accessControlType));
                directory.SetAccessControl(security);
            }
            else
            {
                var file = new FileInfo(path);
                var security = file.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(identity, rights, accessControlType));
                file.SetAccessControl(security);
            }
        }
    }
}
