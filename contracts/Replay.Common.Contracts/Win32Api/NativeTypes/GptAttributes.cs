/*
 * The bits a GPT partition entry may carry, as one 64-bit mask.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// GPT partition attribute bits (GPT_ATTRIBUTE_* and GPT_BASIC_DATA_ATTRIBUTE_*).
    /// </summary>
    [Flags]
    public enum GptAttributes : ulong
    {
        None = 0,
        PlatformRequired = 0x0000000000000001,
        /// <summary>
        /// Bits 60 to 63 apply to basic data partitions only; bit 0 applies to any partition.
        /// </summary>
        BasicDataReadOnly = 0x1000000000000000,
        BasicDataShadowCopy = 0x2000000000000000,
        BasicDataHidden = 0x4000000000000000,
        BasicDataNoDriveLetter = 0x8000000000000000
    }
}
