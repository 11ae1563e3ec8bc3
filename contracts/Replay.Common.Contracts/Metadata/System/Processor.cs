namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// One physical processor (package): its cores, logical processors (threads), clock speed in
    /// MHz and name.
    /// </summary>
    public class Processor
    {
        public ProcessorArchitecture Architecture { get; set; }

        public ushort NumberOfCores { get; set; }

        public int NumberOfThreads { get; set; }

        public long ClockSpeed { get; set; }

        public string Description { get; set; }
    }
}
