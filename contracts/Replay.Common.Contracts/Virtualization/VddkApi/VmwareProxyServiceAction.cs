namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// What is done to the VMware proxy process after a failed call.
    /// </summary>
    public enum VmwareProxyServiceAction
    {
        NoAction,
        StartIfDown,
        KillAndRestart,
        Kill
    }
}
