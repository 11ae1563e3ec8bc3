/*
 * Members start at 1, so default(InstallState), which is 0, names no member.
 */
namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// Win32_OptionalFeature.InstallState numbers.
    /// </summary>
    public enum InstallState : uint
    {
        Enabled = 1,
        Disabled = 2,
        Absent = 3,
        Unknown = 4
    }
}
