namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// The state of an EC2 instance (pending is Starting, shutting-down and stopping are Stopping).
    /// </summary>
    public enum VirtualMachineStatus
    {
        Unknown,
        Starting,
        Running,
        Stopping,
        Stopped,
        Terminated
    }
}
