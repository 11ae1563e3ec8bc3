namespace Replay.Common.Implementation.WmiApi.Environment
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Definitions for MethodParameters
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "Ignore")]
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification = "Ignore")]
    public enum RegistryDefKey : long
    {
        /// <summary>
        /// HKEY_CLASSES_ROOT
        /// </summary>
        RootKeyClassesRoot = 0x80000000,

        /// <summary>
        /// HKEY_CURRENT_USER
        /// </summary>
        RootKeyCurrentUser = 0x80000001,

        /// <summary>
        /// HKEY_LOCAL_MACHINE
        /// </summary>
        RootKeyLocalMachine = 0x80000002,

        /// <summary>
        /// HKEY_USERS
        /// </summary>
        RootKeyUsers = 0x80000003,

        /// <summary>
        /// HKEY_CURRENT_CONFIG
        /// </summary>
        RootKeyCurrentConfig = 0x80000005,

        /// <summary>
        /// HKEY_DYN_DATA
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dyn", Justification = "Windows name")]
        RootKeyDynData = 0x80000006
    }
}
