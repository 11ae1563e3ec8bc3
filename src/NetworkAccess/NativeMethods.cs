namespace Replay.Common.Implementation.NetworkAccess
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Multiple provider router native methods
    /// </summary>
    internal static partial class NativeMethods
    {
        /// <summary>
        /// The resource is a disk resource.
        /// </summary>
        public const int RESOURCETYPE_DISK = 0x00000001;

        /// <summary>
        /// The connection is temporary and is not restored at logon.
        /// </summary>
        public const int CONNECT_TEMPORARY = 0x00000004;

        /// <summary>
        /// The operating system may interact with the user for authentication purposes.
        /// </summary>
        public const int CONNECT_INTERACTIVE = 0x00000008;

        /// <summary>
        /// The operating system prompts the user for authentication when CONNECT_INTERACTIVE is also set.
        /// </summary>
        public const int CONNECT_PROMPT = 0x00000010;

        /// <summary>
        /// The operating system writes the information stored in the lpNetResource parameter to the user profile.
        /// </summary>
        public const int CONNECT_UPDATE_PROFILE = 0x00000001;

        /// <summary>
        /// This value can be used to specify that a share is being redirected.
        /// </summary>
        public const int CONNECT_REDIRECT = 0x00000080;

        /// <summary>
        /// The operating system prompts the user for authentication using the command line instead of a graphical user interface.
        /// </summary>
        public const int CONNECT_COMMANDLINE = 0x00000800;

        /// <summary>
        /// If the operating system prompts for a credential, the credential is saved by the credential manager.
        /// </summary>
        public const int CONNECT_CMD_SAVECRED = 0x00001000;

        /// <summary>
        /// Marshaled Net Resource
        /// </summary>
        public struct NetResource
        {
            /// <summary>
            /// scope
            /// </summary>
            public uint dwScope;

            /// <summary>
            /// resource type
            /// </summary>
            public uint dwType;

            /// <summary>
            /// display type
            /// </summary>
            public uint dwDisplayType;

            /// <summary>
            /// usage
            /// </summary>
            public uint dwUsage;

            /// <summary>
            /// local path
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLocalName;

            /// <summary>
            /// remote path
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpRemoteName;

            /// <summary>
            /// comment
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpComment;

            /// <summary>
            /// provider
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpProvider;
        }

        /// <summary>
        /// Makes a connection for a resource
        /// </summary>
        /// <param name="pstNetRes">The net resource object</param>
        /// <param name="psPassword">The password for this resource</param>
        /// <param name="psUsername">The username to connect to this resource</param>
        /// <param name="piFlags">The connection flags</param>
        /// <returns>Zero on success; otherwise, an error code.</returns>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetAddConnection2W(
            ref NetResource pstNetRes,
            string psPassword,
            string psUsername,
            int piFlags);

        /// <summary>
        /// Cancels a network connection
        /// </summary>
        /// <param name="psName">The name of the connection</param>
        /// <param name="piFlags">Connection flags</param>
        /// <param name="pfForce">whether to force</param>
        /// <returns>Zero on success; otherwise, an error code.</returns>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetCancelConnection2W(
            string psName,
            int piFlags,
            int pfForce);
    }
}
