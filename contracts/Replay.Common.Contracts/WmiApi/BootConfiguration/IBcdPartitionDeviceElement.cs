/*
 * Partition device element from GetPartitionDevice, without the parent fields of a file device.
 */
namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    public interface IBcdPartitionDeviceElement : IBcdElement
    {
        string AdditionalOptions { get; }

        BcdDeviceType DeviceType { get; }

        string Path { get; }
    }
}
