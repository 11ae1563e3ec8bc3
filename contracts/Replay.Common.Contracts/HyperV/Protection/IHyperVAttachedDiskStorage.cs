using System.Collections.Generic;

namespace Replay.Common.Contracts.HyperV.Protection
{
    /// <summary>
    /// The virtual disk files this host has attached, kept across restarts.
    /// </summary>
    public interface IHyperVAttachedDiskStorage
    {
        void AddDisks(IEnumerable<string> diskPaths);

        void RemoveDisks(IEnumerable<string> diskPaths);

        IEnumerable<string> GetAllDisks();

        bool IsDiskAttached(string diskPath);
    }
}
