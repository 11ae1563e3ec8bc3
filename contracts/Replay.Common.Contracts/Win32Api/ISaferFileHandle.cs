using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The SafeHandle members of a native file handle.
    /// </summary>
    public interface ISaferFileHandle
    {
        bool IsClosed { get; }

        IntPtr DangerousGetHandle();

        void Close();

        void SetHandleAsInvalid();

        void DangerousAddRef(ref bool success);

        void DangerousRelease();
    }
}
