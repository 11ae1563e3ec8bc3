namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// Whether the Windows Firewall blocks all incoming connections.
    /// </summary>
    public enum WindowsFirewallState
    {
        Unchanged = 0,
        Blocked = 1
    }
}
