using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// dwApplyFlags of WIMApplyImage.
    /// </summary>
    [Flags]
    public enum WimImageFlags : uint
    {
        None = 0,
    }
}
