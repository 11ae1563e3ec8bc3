using System;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Temporary network shares of folders on a Hyper-V host; disposing removes them.
    /// </summary>
    public interface IHyperVRemoteLocationShare : IDisposable
    {
        /// <summary>The UNC path of a new share of remoteLocation.</summary>
        string CreateNetworkShareForRemoteLocation(string remoteLocation, bool deleteObsoleteShares = false);

        void DetachShare(string shareName);
    }
}
