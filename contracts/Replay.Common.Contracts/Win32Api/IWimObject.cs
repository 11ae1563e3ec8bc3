using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A wimgapi handle; disposing closes it.
    /// </summary>
    public interface IWimObject : IDisposable
    {
        IntPtr Handle { get; }
    }
}
