/*
 * A named provider that owns packs, each of which groups disks and volumes.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System.Collections.Generic;
    using Microsoft.Storage.Vds;

    public interface IVdsProvider
    {
        string Name { get; }
        ICollection<IVdsPack> Packs { get; }
    }
}
