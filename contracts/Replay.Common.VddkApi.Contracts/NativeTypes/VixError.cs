namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixError codes (a 64-bit number in VixDiskLib, with VIX_E_* constants): VddkApiException.Error
    /// is compared with these both as they are and cast to int, so they are constants, not an enum.
    /// </summary>
    public static class VixError
    {
        /// <summary>VIX_E_INVALID_ARG.</summary>
        public const ulong InvalidArgument = 3;

        /// <summary>VIX_E_FILE_NOT_FOUND.</summary>
        public const ulong FileNotFound = 4;

        /// <summary>VIX_E_FILE_ALREADY_EXISTS.</summary>
        public const ulong FileAlreadyExists = 12;

        /// <summary>VIX_E_FILE_ALREADY_LOCKED: another process holds the disk's lock.</summary>
        public const ulong FileIsLocked = 15;

        /// <summary>VIX_E_CANNOT_CONNECT_TO_HOST.</summary>
        public const ulong CannotConnectTohost = 18000;
    }
}
