using System;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The Windows API calls the product makes, behind an interface so that they can be replaced.
    /// </summary>
    public interface IWin32
    {
        /// <summary>
        /// Reports <paramref name="serviceStatus"/> to the service control manager for the service
        /// whose status handle is <paramref name="serviceHandle"/>.
        /// </summary>
        void SetServiceStatus(IntPtr serviceHandle, ServiceStatus serviceStatus);
    }
}
