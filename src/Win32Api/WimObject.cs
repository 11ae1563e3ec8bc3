namespace Replay.Common.Implementation.Win32Api
{
    using System;
#if !TOOLS
    using Contracts.Win32Api;
#endif

    /// <summary>
    /// The wim object.
    /// </summary>
    public abstract class WimObject : IWimObject
    {
        #region Fields

        /// <summary>
        /// The _is disposed.
        /// </summary>
        private bool _isDisposed = false;

        #endregion

        #region Ctor and dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="WimObject"/> class.
        /// </summary>
        /// <param name="handle">
        /// The wim handle.
        /// </param>
        protected WimObject(IntPtr handle)
        {
            this.Handle = handle;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="WimObject"/> class.
        /// </summary>
        ~WimObject()
        {
            this.Dispose(false);
        }

        #endregion

        #region IWimObject Members

        /// <summary>
        /// Gets the handle.
        /// </summary>
        public IntPtr Handle { get; private set; }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// This is true if the called from direct call of in the class destructor.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing && this.Handle == IntPtr.Zero)
            {
                return;
            }

            if (this._isDisposed)
            {
                return;
            }

            this._isDisposed = true;

            NativeMethods.WimCloseHandle(this.Handle);
            this.Handle = IntPtr.Zero;
        }

        #endregion
    }
}
