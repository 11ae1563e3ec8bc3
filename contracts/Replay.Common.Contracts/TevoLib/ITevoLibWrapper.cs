using System.Collections.Generic;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// The product's volume driver library.
    /// </summary>
    public interface ITevoLibWrapper
    {
        /// <summary>The cluster shared volumes of the node.</summary>
        IEnumerable<CsvVolumeInfo> CsvEnumVolumes();
    }
}
