using System.Threading;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Reads the Core's own metadata afresh.
    /// </summary>
    public interface ICoreMetadataService
    {
        CoreMetadata GetCurrent(CancellationToken cancellationToken);
    }
}
