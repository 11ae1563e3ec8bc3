/*
 * The access rights requested when opening a virtual disk; the bits combine.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// VIRTUAL_DISK_ACCESS_MASK values of virtdisk.h.
    /// </summary>
    [Flags]
    public enum VirtualDiskAccessMasks : uint
    {
        VirtualDiskAccessFlagNone = 0,
        VirtualDiskAccessFlagAttachRo = 0x00010000,
        VirtualDiskAccessFlagGetInfo = 0x00080000,
        /// <summary>
        /// 0x003f0000 covers bits 16 to 21, so it includes both AttachRo (bit 16) and GetInfo (bit
        /// 19).
        /// </summary>
        VirtualDiskAccessFlagAll = 0x003f0000,
    }
}
