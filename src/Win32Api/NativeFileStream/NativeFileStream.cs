namespace Replay.Common.Implementation.Win32Api.NativeFileStream
{
    using System.IO;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// A read/write stream over a file handle opened for synchronous I/O
    /// (IWin32.CreateOrOpenFileForReadWrite); disposing closes the handle.
    /// </summary>
    public class NativeFileStream : FileStream
    {
        public NativeFileStream(SafeFileHandle handle)
            : base(handle, FileAccess.ReadWrite)
        {
        }
    }
}
