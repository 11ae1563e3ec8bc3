namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// An inventory object of a vSphere server: its managed object id and name.
    /// </summary>
    public class EsxObjectBaseSummary
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
