/*
 * A Hyper-V host that reports its address, port and display name.
 */
namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVServer
    {
        HyperVServerSummary GetSummary();
    }
}
