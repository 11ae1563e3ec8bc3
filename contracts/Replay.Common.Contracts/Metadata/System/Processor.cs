namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// A physical processor (package) of a machine.
    /// </summary>
    public class Processor
    {
        public int NumberOfCores { get; set; }
    }
}
