/*
 * Generation of a Hyper-V guest; Unknown is the zero default.
 */
namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public enum HyperVVirtualMachineGenerationType
    {
        Unknown,
        GenerationOne,
        GenerationTwo
    }
}
