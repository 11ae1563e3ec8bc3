using System.Threading;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// Makes the disk library for one job; the token stops its work.
    /// </summary>
    public interface IVddkApiFactory
    {
        IVddkApi Create(CancellationToken cancellationToken);
    }
}
