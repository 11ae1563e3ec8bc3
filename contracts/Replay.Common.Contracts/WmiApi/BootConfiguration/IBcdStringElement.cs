/*
 * String element returned by GetString and written by SetString.
 */
namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    public interface IBcdStringElement : IBcdElement
    {
        string StringValue { get; }
    }
}
