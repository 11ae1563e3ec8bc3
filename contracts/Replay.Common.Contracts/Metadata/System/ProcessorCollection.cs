using System.Collections.ObjectModel;
using Replay.Common.Contracts.CommonDataContracts.System;

namespace Replay.Common.Contracts.Metadata.System
{
    public class ProcessorCollection : Collection<Processor>
    {
    }
}
