/*
 * Boolean BCD element returned by IBcdObject.GetBoolean and written by SetBoolean.
 */
namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    public interface IBcdBoolElement : IBcdElement
    {
        bool BooleanValue { get; }
    }
}
