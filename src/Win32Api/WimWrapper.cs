/*
 * Wraps the native WIM engine calls for registering and unregistering a log file for engine
 * logging, and for opening an existing image file. When registration or opening fails, the code
 * throws a WimWrapperException that carries a localized message and a Win32Exception built from
 * the last Win32 error code. A successful open passes the native handle and the file name to a new
 * WimFile.
 */
namespace Replay.Common.Implementation.Win32Api
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;

    using Replay.Logging;
    using Replay.Localization.Base.Contracts;

    public class WimWrapper : IWimWrapper
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public void RegisterLogFile(string logFileName)
        {
            Logger.Debug("Registering the log file '{0}' for WIM engine logging", logFileName);
            // A false return means the engine did not register the file; the second argument is
            // passed as zero.
            if (!NativeMethods.WimRegisterLogFile(logFileName, 0))
            {
                // The error code is read straight after the failed native call, before the message
                // is formatted.
                int win32ErrorCode = Marshal.GetLastWin32Error();

                string exceptionMessage = SafeFormatter.Format(Win32ApiLocalization.Culture, Win32ApiLocalization.WimLogFileRegistrationError, logFileName);
                WimWrapperException ex = new WimWrapperException(exceptionMessage, new Win32Exception(win32ErrorCode));
                throw ex;
            }
        }

        public void UnregisterLogFile(string logFileName)
        {
            Logger.Debug("Unregistering the log file '{0}' for WIM engine logging", logFileName);
            // The native return value is not checked, so this method does not throw when
            // unregistering fails.
            NativeMethods.WimUnregisterLogFile(logFileName);
        }

        public IWimFile OpenImage(string wimFileName)
        {
            Logger.Debug("Open the WIM file '{0}'", wimFileName);
            int creationResult = 0;
            // Opens only an existing file, with query, mount and load access; creationResult is
            // filled by the native call but not read afterwards.
            System.IntPtr wimHandle = NativeMethods.WimCreateFile(
                wimFileName,
                WimDesiredAccess.Queryimage | WimDesiredAccess.Mountimage | WimDesiredAccess.Loadimage,
                WimCreationDispositions.OpenExisting,
                WimFlags.None,
                WimCompress.None,
                ref creationResult);

            // A zero handle signals that the open failed.
            if (wimHandle == System.IntPtr.Zero)
            {
                int win32ErrorCode = Marshal.GetLastWin32Error();

                string exceptionMessage = SafeFormatter.Format(Win32ApiLocalization.Culture, Win32ApiLocalization.WimOpenImageError, wimFileName);
                WimWrapperException ex = new WimWrapperException(exceptionMessage, new Win32Exception(win32ErrorCode));
                throw ex;
            }

            return new WimFile(wimHandle, wimFileName);
        }
    }
}
