/*
 * Typed Windows privilege names; the constructor is private, so only the three static instances
 * exist.
 */
namespace Replay.Common.Contracts.Security
{
    /// <summary>
    /// A Windows privilege by its system name (winnt.h SE_*_NAME).
    /// </summary>
    public sealed class PrivilegeName
    {
        /// <summary>
        /// The class defines no equality of its own, so comparisons are by reference, and each name
        /// has exactly one instance.
        /// </summary>
        public static readonly PrivilegeName SE_BACKUP = new PrivilegeName("SeBackupPrivilege");

        public static readonly PrivilegeName SE_RESTORE = new PrivilegeName("SeRestorePrivilege");

        public static readonly PrivilegeName SE_MANAGE_VOLUME = new PrivilegeName("SeManageVolumePrivilege");

        private PrivilegeName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
