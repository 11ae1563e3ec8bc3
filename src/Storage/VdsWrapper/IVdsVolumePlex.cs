/*
 * A plex of a volume, identified by a GUID and made up of disk extents.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using System.Collections.Generic;

    public interface IVdsVolumePlex
    {
        Guid Id { get; }
        ICollection<IVdsDiskExtent> Extents { get; }
    }
}
