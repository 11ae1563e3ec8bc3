/*
 * Holds a Win32 file handle that the SafeHandle machinery releases through CloseHandle, and
 * exposes its close, reference-count and raw-handle operations through ISaferFileHandle. The
 * parameterless constructor, the form interop marshaling needs for returned handles, records the
 * allocation stack trace when a machine-level tracing variable exists. If a handle reaches the
 * finalizer unclosed, that trace is logged before the handle is released.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

using Microsoft.Win32.SafeHandles;

using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Common.Implementation.Win32Api
{
    [SecurityCritical]
    public sealed class SaferFileHandle : SafeHandleZeroOrMinusOneIsInvalid, ISaferFileHandle
    {
        /// <summary>
        /// Keeps a placeholder message unless tracing was enabled at construction.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        private readonly string _stackTrace = "Handles tracing is disabled";

        /// <summary>
        /// Wraps an existing handle; with ownsHandle false, ReleaseHandle is not run for it.
        /// </summary>
        public SaferFileHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        private SaferFileHandle()
            : base(true)
        {
            // Only the variable's presence is checked, and only at machine scope.
            var envVar = Environment.GetEnvironmentVariable("aa_enable_handles_tracing", EnvironmentVariableTarget.Machine);
            if (null != envVar)
            {
                _stackTrace = Environment.StackTrace;
            }
        }

        [SecuritySafeCritical]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "As designed")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SaferFileHandle", Justification = "ok")]
        ~SaferFileHandle()
        {
            _logger.Error("SaferFileHandle was not closed and it got finalized.");
            _logger.Warn("Handle allocation stack trace: {0}", _stackTrace);
            DebuggerUtils.Break();

            // Releases the handle through ReleaseHandle if it is owned and not already closed.
            Dispose(false);
        }

        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        bool ISaferFileHandle.IsClosed
        {
            get { return IsClosed; }
        }

        IntPtr ISaferFileHandle.DangerousGetHandle() => DangerousGetHandle();

        void ISaferFileHandle.Close() => Close();

        void ISaferFileHandle.SetHandleAsInvalid() => SetHandleAsInvalid();

        void ISaferFileHandle.DangerousAddRef(ref bool success) => DangerousAddRef(ref success);

        void ISaferFileHandle.DangerousRelease() => DangerousRelease();

        public string AllocationStackTrace
        {
            get { return _stackTrace; }
        }

        /// <summary>
        /// Returns false both when CloseHandle fails and when it throws an SEHException, so release
        /// never propagates that exception.
        /// </summary>
        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            var result = false;

            try
            {
                result = NativeMethods.CloseHandle(handle);
            }
            catch (SEHException)
            {
                DebuggerUtils.Break();

                _logger.Warn("Looks like we got SEH exception. Debugger attached: {0}", Debugger.IsAttached);

                _logger.Warn("Debug build!");
                _logger.Warn("Handle allocation stack trace: {0}", _stackTrace);
            }

            // Also reached after a caught SEHException, because result is still false.
            if (!result)
            {
                DebuggerUtils.Break();
            }

            return result;
        }
    }
}
