/*
 * Opens a volume for raw reading or writing, optionally unbuffered. It hands the volume's GUID
 * name to the Win32 wrapper and wraps the resulting handle, which the returned object then owns
 * and disposes.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Virtualization
{
    public class VolumeRawReaderWriterFactory : IVolumeRawReaderWriterFactory
    {
        private readonly IWin32 _win32;

        public VolumeRawReaderWriterFactory(IWin32 win32)
        {
            _win32 = win32;
        }

        #region IVolumeRawReaderWriterFactory

        public IVolumeRawReader OpenForRead(VolumeName mountPoint, bool unbuffered)
        {
            // The volume's GuidName, not the mount path, is what gets opened.
            return new VolumeRawReader(_win32.OpenFileForRead(mountPoint.GuidName, unbuffered));
        }

        public IVolumeRawWriter OpenForWrite(VolumeName mountPoint, bool unbuffered)
        {
            return new VolumeRawWriter(_win32.OpenFileForWrite(mountPoint.GuidName, unbuffered));
        }
        #endregion

    }
}
