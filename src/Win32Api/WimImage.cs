namespace Replay.Common.Implementation.Win32Api
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;
#if !TOOLS
    using Contracts.Win32Api;
    using Contracts.Win32Api.NativeTypes;
    using Localization.Base.Contracts;
    using Logging;
#else
    using Replay.Common.Implementation;
#endif

    /// <summary>
    /// The wim image.
    /// </summary>
    public class WimImage : WimObject, IWimImage
    {
        #region Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The invalid callback value.
        /// </summary>
        private const uint INVALID_CALLBACK_VALUE = 0xFFFFFFFF;

        /// <summary>
        /// The abort image message
        /// </summary>
        private const ulong WIM_MSG_ABORT_IMAGE = 0xFFFFFFFF;

        /// <summary>
        /// The error_ request aborted
        /// </summary>
        private const int ERROR_REQUEST_ABORTED = 1235;

        /// <summary>
        /// The is there a need for cancel.
        /// </summary>
        private bool _needCancel = false;

        #endregion

        #region Ctor and dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="WimImage"/> class.
        /// </summary>
        /// <param name="wimHandle">
        /// The wim handle.
        /// </param>
        /// <param name="imageIndex">
        /// The image Index.
        /// </param>
        /// <param name="wimFile">
        /// The wim file.
        /// </param>
        public WimImage(IntPtr wimHandle, int imageIndex, IWimFile wimFile)
            : base(wimHandle)
        {
            this.ImageIndex = imageIndex;
            this.WimFile = wimFile;
        }

        #endregion

        #region Events

        /// <summary>
        /// The progress changed.
        /// </summary>
        public event EventHandler<WimProgressEventArgs> ProgressChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the image index.
        /// </summary>
        public int ImageIndex { get; private set; }

        /// <summary>
        /// Gets the wim file.
        /// </summary>
        public IWimFile WimFile { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// The apply image.
        /// </summary>
        /// <param name="targetPath">
        /// The target path.
        /// </param>
        /// <exception cref="ApplicationException">
        /// Some Wim-exception
        /// </exception>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Replay.Common.Implementation.Win32Api.NativeMethods.WimUnregisterMessageCallback(System.IntPtr,Replay.Common.Implementation.Win32Api.WimMessageCallback)",
            Justification = "This is OK")]
        public void ApplyVolume(string targetPath)
        {
            Logger.Trace("Registering the WIM messages callback");

            WimMessageCallback callback = Callback;
            var registeringResult = NativeMethods.WimRegisterMessageCallback(WimFile.Handle, callback, null);
            if ((uint)registeringResult == INVALID_CALLBACK_VALUE)
            {
                var errorCode = Marshal.GetLastWin32Error();
                throw new WimWrapperException(Win32ApiLocalization.WimRegisterCallbackError, new Win32Exception(errorCode));
            }

            Logger.Debug("Applying WIM image to the '{0}'", targetPath);
            try
            {
                if (!NativeMethods.WimApplyImage(Handle, targetPath, WimImageFlags.None))
                {
                    var error = Marshal.GetLastWin32Error();
                    Logger.Error("WIM image failed to apply with error code: {0}", error);

                    if (error == ERROR_REQUEST_ABORTED)
                    {
                        Logger.Warn("It looks like operation has been cancelled");
                        throw new OperationCanceledException();
                    }

                    var message = SafeFormatter.Format(Win32ApiLocalization.Culture, Win32ApiLocalization.WimApplyImageError, targetPath);
                    throw new WimWrapperException(message, new Win32Exception(error));
                }
            }
            finally
            {
                Logger.Trace("Unregistering the WIM messages callback");
                NativeMethods.WimUnregisterMessageCallback(WimFile.Handle, null);
                GC.KeepAlive(callback);
            }
        }

        /// <summary>
        /// Reads the metadata information about the wim image.
        /// </summary>
        /// <exception cref="ApplicationException">
        /// Some Wim-exception
        /// </exception>
        /// <returns>
        /// The wim metadata object.
        /// </returns>
        public WimMetadata ReadMetadata()
        {
            Logger.Debug("Reading WIM metadata.\n\tWIM file: '{0}'\n\tImage index: {1}", this.WimFile.FileName, this.ImageIndex);

            var bufferPointer = IntPtr.Zero;
            var length = 0;

            if (!NativeMethods.WimGetImageInformation(this.Handle, ref bufferPointer, ref length))
            {
                var errorCode = Marshal.GetLastWin32Error();

                var message = SafeFormatter.Format(Win32ApiLocalization.Culture, Win32ApiLocalization.GetWimImageInformationError, this.WimFile.FileName, this.ImageIndex);
                throw new WimWrapperException(message, new Win32Exception(errorCode));
            }

            // strange but the structure fills with 'ff' symbol so, string is treated as a \0 symbol
            var metadata = Marshal.PtrToStringUni(bufferPointer + 2);

            Logger.Trace("Deserializing WIM metadata");
            var serializer = new XmlSerializer(typeof (WimMetadata));
            WimMetadata ret;

            using (TextReader reader = new StringReader(metadata))
            {
                ret = serializer.Deserialize(reader) as WimMetadata;
            }

            Marshal.FreeHGlobal(bufferPointer);
            return ret;
        }

        /// <summary>
        /// The cancel the operation if it is possible.
        /// </summary>
        public void Cancel()
        {
            this._needCancel = true;
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// This is true if the called from direct call of in the class destructor.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The callback.
        /// </summary>
        /// <param name="messageId">
        /// The message code.
        /// </param>
        /// <param name="highParam">
        /// The message high value.
        /// </param>
        /// <param name="lowParam">
        /// The message low value.
        /// </param>
        /// <param name="userData">
        /// The message user data.
        /// </param>
        /// <returns>
        /// The <see cref="ulong"/>.
        /// </returns>
        private ulong Callback(WimCallbackMessage messageId, ulong highParam, ulong lowParam, IntPtr userData)
        {
            if (_needCancel)
            {
                return WIM_MSG_ABORT_IMAGE;//This cancels applying WIM image
            }

            if (this.ProgressChanged != null)
            {
                switch (messageId)
                {
                    case WimCallbackMessage.Progress:
                        this.ProgressChanged(this, new WimProgressEventArgs { IsProgressMessage = true, Progress = (ushort)highParam });
                        break;
                    default:
                        this.ProgressChanged(this, new WimProgressEventArgs { IsProgressMessage = false, Progress = 0 });
                        break;
                }
            }

            return 0;
        }

        #endregion
    }
}
