namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Further Hyper-V settings of a new machine. The code here reads none of them.
    /// </summary>
    public class HyperVExtendedParameters
    {
    }
}
