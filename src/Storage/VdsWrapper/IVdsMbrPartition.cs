/*
 * A partition on an MBR disk that adds its MBR partition type.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Replay.Common.Contracts.Win32Api.NativeTypes;

    public interface IVdsMbrPartition : IVdsPartition
    {
        PartitionType MbrPartitionType { get; }
    }
}
