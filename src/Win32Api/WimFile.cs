/*
 * Wraps an open WIM handle held by the base object and exposes the image count, image loading and
 * the temporary folder used by the native WIM calls. Each operation passes that handle straight to
 * a native method. On failure it reads the last Win32 error at once and raises a
 * WimWrapperException that carries a localized message with a Win32Exception inside. Each loaded
 * image receives this file object as its owner.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using Replay.Common.Contracts.Win32Api;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Win32Api
{
    /// <summary>
    /// Represents a WIM image file.
    /// </summary>
    public class WimFile : WimObject, IWimFile
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The handle goes to the base type, and the file name is kept for log and error text.
        /// </summary>
        internal WimFile(IntPtr wimHandle, string wimFileName) : base(wimHandle)
        {
            FileName = wimFileName;
        }

        public string FileName { get; }

        public uint ImagesCount => NativeMethods.WimGetImageCount(Handle);

        public IWimImage LoadImage(int imageIndex)
        {
            Logger.Debug(
                "Load the image with index '{0} from the WIM file '{1}'",
                imageIndex,
                FileName);

            var wimHandle = NativeMethods.WimLoadImage(Handle, imageIndex);
            if (wimHandle == IntPtr.Zero)
            {
                // The last Win32 error is read before any other work, such as formatting the
                // message, so that later calls cannot overwrite the code from the failed native
                // call.
                var lastErrorCode = Marshal.GetLastWin32Error();

                var message = SafeFormatter.Format(
                    Win32ApiLocalization.Culture,
                    Win32ApiLocalization.WimLoadImageError,
                    imageIndex);

                throw new WimWrapperException(message, new Win32Exception(lastErrorCode));
            }

            return new WimImage(wimHandle, imageIndex, this);
        }

        public void SetTemporaryFolder([NotNull] string temporaryFolder)
        {
            Logger.Debug(
                "Set temporary folder '{0}' for the WIM file '{1}'",
                temporaryFolder,
                FileName);

            // A false return from the native call is the failure signal, handled the same way as a
            // zero handle in LoadImage.
            if (!NativeMethods.WimSetTemporaryPath(Handle, temporaryFolder))
            {
                var lastErrorCode = Marshal.GetLastWin32Error();

                var message = SafeFormatter.Format(
                    Win32ApiLocalization.Culture,
                    Win32ApiLocalization.WimSetTempPathError,
                    temporaryFolder);

                throw new WimWrapperException(message, new Win32Exception(lastErrorCode));
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
