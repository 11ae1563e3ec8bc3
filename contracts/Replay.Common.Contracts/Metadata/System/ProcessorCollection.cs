using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// A list of Processor.
    /// </summary>
    public class ProcessorCollection : Collection<Processor>
    {
    }
}
