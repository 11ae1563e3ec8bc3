namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// A machine found in a domain: its host name and, once resolved, its address.
    /// </summary>
    public class MachineInfo
    {
        public string HostName { get; set; }

        public string Address { get; set; }
    }
}
