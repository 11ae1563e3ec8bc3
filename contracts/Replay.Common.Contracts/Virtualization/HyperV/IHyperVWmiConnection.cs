using System;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A WMI session on a Hyper-V host's virtualization namespace and the generation it reached.
    /// </summary>
    public interface IHyperVWmiConnection : IDisposable
    {
        IWmi Wmi { get; }

        HyperVVersion Version { get; }
    }
}
