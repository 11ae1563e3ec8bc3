/*
 * Volume metadata that also carries its underlying IVdsVolume.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Replay.Common.Contracts.Storage;

    public interface IVolumeMetadataVds : IVolumeMetadata
    {
        IVdsVolume VdsVolume { get; }
    }
}
