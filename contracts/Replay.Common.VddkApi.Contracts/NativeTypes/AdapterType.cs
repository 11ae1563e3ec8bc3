namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibAdapterType, with its numbers.
    /// </summary>
    public enum AdapterType
    {
        ScsiLsiLogic = 3
    }
}
