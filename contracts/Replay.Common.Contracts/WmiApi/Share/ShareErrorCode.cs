using System.ComponentModel;

namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// Failure codes of the Win32_Share methods.
    /// </summary>
    public enum ShareErrorCode
    {
        [Description("Access denied.")]
        AccessDenied = 2,

        [Description("Unknown failure.")]
        UnknownFailure = 8,

        [Description("Invalid name.")]
        InvalidName = 9,

        [Description("Invalid level.")]
        InvalidLevel = 10,

        [Description("Invalid parameter.")]
        InvalidParameter = 21,

        [Description("Duplicate share.")]
        DuplicateShare = 22,

        [Description("Redirected path.")]
        RedirectedPath = 23,

        [Description("Unknown device or directory.")]
        UnknownDeviceOrDirectory = 24,

        [Description("Net name not found.")]
        NetNameNotFound = 25
    }
}
