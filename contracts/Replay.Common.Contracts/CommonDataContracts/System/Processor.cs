using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.CommonDataContracts.System
{
    /// <summary>
    /// A processor package of a machine.
    /// </summary>
    public class Processor
    {
        public ProcessorArchitecture Architecture { get; set; }

        public ushort NumberOfCores { get; set; }

        public int NumberOfThreads { get; set; }

        /// <summary>MHz.</summary>
        public long ClockSpeed { get; set; }

        public string Description { get; set; }
    }
}
