using System.ComponentModel;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Failure codes of Win32_Process.Create.
    /// </summary>
    public enum CreateProcessStatus
    {
        [Description("Access denied.")]
        AccessDenied = 2,

        [Description("Insufficient privilege.")]
        InsufficientPrivilege = 3,

        [Description("Unknown failure.")]
        UnknownFailure = 8,

        [Description("Path not found.")]
        PathNotFound = 9,

        [Description("Invalid parameter.")]
        InvalidParameter = 21
    }
}
