using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Opens a local volume, by its GUID name, for raw reading or writing.
    /// </summary>
    public interface IVolumeRawReaderWriterFactory
    {
        IVolumeRawReader OpenForRead(VolumeName mountPoint, bool unbuffered);

        IVolumeRawWriter OpenForWrite(VolumeName mountPoint, bool unbuffered);
    }
}
