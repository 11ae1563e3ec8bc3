/*
 * Integer element from GetInteger; it is read back as a ulong, though SetInteger takes an int.
 */
namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    public interface IBcdIntegerElement : IBcdElement
    {
        ulong IntegerValue { get; }
    }
}
