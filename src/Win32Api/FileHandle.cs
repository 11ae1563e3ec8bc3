/*
 * Wraps a native file handle, binds it to the thread pool's I/O completion port, and closes it
 * when disposed. Either constructor takes ownership of a handle plus a name; the name is used only
 * by the Name property and the finalizer's log message. If binding fails, the constructor throws.
 * The finalizer runs only when Dispose was never called, because Dispose suppresses finalization.
 * It then logs the name and breaks into the debugger.
 */
using Microsoft.Win32.SafeHandles;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Replay.Common.Implementation.Win32Api
{
    public class FileHandle : IFileHandle
    {
        private string _name;
        private SafeFileHandle _safeFileHandle;
        private bool _disposed = false;
        public FileHandle(SafeFileHandle safeFileHandle, string name)
        {
            _safeFileHandle = safeFileHandle;
            _name = name;
            // BindHandle returns false when the handle cannot be associated with the pool's
            // completion port; the field is already set at that point, but construction stops with
            // an exception.
            if (!ThreadPool.BindHandle(safeFileHandle))
            {
                throw new ArgumentException(
                    Win32ApiLocalization.FailedBindHandlePerhapsNotOpenedPverlapped, "safeFileHandle");
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Ok")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Workaround")]
        public FileHandle(ISaferFileHandle saferFileHandle, string name)
        {
            // A new SafeFileHandle created with ownsHandle true takes over the raw handle value,
            // so closing this object closes that handle.
            _safeFileHandle = new SafeFileHandle(saferFileHandle.DangerousGetHandle(), true);

            // Suppressing finalization of the source wrapper keeps its finalizer from running
            // against the handle value now owned by _safeFileHandle.
            GC.SuppressFinalize(saferFileHandle);
            _name = name;

            if (!ThreadPool.BindHandle(_safeFileHandle))
            {
                throw new ArgumentException(Win32ApiLocalization.FailedBindHandlePerhapsNotOpenedPverlapped, "safeFileHandle");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Correct")]
        ~FileHandle()
        {
            _logger.Error("File Handle was not closed and it got finalized. Name: {0}", _name);
            DebuggerUtils.Break();

            Dispose(false);
        }

        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public string Name
        {
            get { return _name; }
        }

        public SafeFileHandle SafeFileHandle
        {
            get { return _safeFileHandle; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the handle; nulling the field and setting _disposed make
        /// repeated Dispose calls no-ops.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    if (_safeFileHandle != null)
                    {
                        _safeFileHandle.Close();
                        _safeFileHandle = null;
                    }

                    _disposed = true;
                }
            }
        }
    }
}
