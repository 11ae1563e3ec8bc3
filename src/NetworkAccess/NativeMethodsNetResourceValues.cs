namespace Replay.Common.Implementation.NetworkAccess
{
    /// <summary>
    /// NETRESOURCE field values used by NetworkDriveHelper.
    /// </summary>
    internal static partial class NativeMethods
    {
        /// <summary>
        /// dwScope values.
        /// </summary>
        public static class ResourceScope
        {
            public const uint GlobalNet = 0x00000002;
        }

        /// <summary>
        /// dwType values.
        /// </summary>
        public static class ResourceType
        {
            public const uint Disk = 0x00000001;
        }

        /// <summary>
        /// dwDisplayType values.
        /// </summary>
        public static class ResourceDisplaytype
        {
            public const uint Share = 0x00000003;
        }

        /// <summary>
        /// dwUsage values.
        /// </summary>
        public static class ResourceUsage
        {
            public const uint Connectable = 0x00000001;
        }
    }
}
