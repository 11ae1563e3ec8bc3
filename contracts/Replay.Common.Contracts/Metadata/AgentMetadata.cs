namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// What an agent reports of its protected machine.
    /// </summary>
    public class AgentMetadata
    {
    }
}
