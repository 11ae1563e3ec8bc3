/*
 * A disposable VHD virtual disk that also maps a sector offset to a three-part
 * cylinder-head-sector tuple.
 */
using System;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    public interface IVhdVirtualDisk : IVirtualDisk, IDisposable
    {
        Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(UInt64 sectorOffset);
    }
}
