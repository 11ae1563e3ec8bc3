using System;
using Microsoft.Win32.SafeHandles;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// An open file or device handle with the name it was opened by; disposing closes it.
    /// </summary>
    public interface IFileHandle : IDisposable
    {
        string Name { get; }

        SafeFileHandle SafeFileHandle { get; }
    }
}
