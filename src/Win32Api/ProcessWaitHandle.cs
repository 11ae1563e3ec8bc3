/*
 * Exposes a process handle as a WaitHandle backed by a duplicate, so waiting on it is independent
 * of the caller's handle.
 */
using System.Security;
using System.Threading;
using System.Runtime.ConstrainedExecution;

using Microsoft.Win32.SafeHandles;

using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Win32Api
{
    internal class ProcessWaitHandle : WaitHandle
    {
        internal ProcessWaitHandle(IWin32 win32, SafeWaitHandle processHandle)
        {
            // The factory wraps the duplicated raw handle with ownsHandle true, so disposing this
            // wait handle closes the duplicate.
            SafeWaitHandle duplicatedHandle = win32.DuplicateHandle(processHandle, h => new SafeWaitHandle(h, true));

            SafeWaitHandle = duplicatedHandle;
        }
    }
}
