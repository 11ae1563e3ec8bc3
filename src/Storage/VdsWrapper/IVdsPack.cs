/*
 * A named group of disks and the volumes built on them, as listed by a provider's Packs.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System.Collections.Generic;
    using Microsoft.Storage.Vds;

    public interface IVdsPack
    {
        string Name { get; }
        ICollection<IVdsDisk> Disks { get; }
        ICollection<IVdsVolume> Volumes { get; }
    }
}
