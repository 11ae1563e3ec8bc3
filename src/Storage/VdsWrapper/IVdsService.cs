/*
 * Entry point to the disk service. Refresh returns the providers and, through an out parameter,
 * the disks that belong to no pack.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Storage.Vds;

    public interface IVdsService
    {
        string Version { get; }
        Service ActualVdsService { get; }

        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#",
            Justification = "All right")]
        ICollection<IVdsProvider> Refresh(bool force, out ICollection<IVdsDisk> disksWithoutPack);
        /// <summary>
        /// Searches for a drive letter that is not in use, starting from the given letter.
        /// </summary>
        char FindNextUnusedDriveLetter(char startDriveLetter);
    }
}
