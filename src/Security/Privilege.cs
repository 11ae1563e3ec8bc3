/*
 * Enable and Revert share the thread token handle, the saved previous state and two flags, so one
 * instance is used as a strict Enable-then-Revert pair. Enable opens the token, or makes one
 * through self-impersonation, turns the privilege on and records what changed. Revert writes the
 * recorded state back, ends any impersonation and closes the handle. When Enable finds the
 * privilege already on and no impersonation was needed, it closes the handle at once and leaves
 * Revert nothing to do.
 */
using System;
using System.Runtime.InteropServices;
using Miverex.Common.Implementation.Win32Api.NativeTypes;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Win32Api;

namespace Replay.Common.Implementation.Security
{
    /// <summary>
    /// One privilege turned on in the calling thread's token until Revert. A thread without a
    /// token of its own first impersonates itself, so that the process token stays untouched; that
    /// impersonation ends on Revert. Enable and Revert belong to the same thread, innermost first
    /// when several are nested.
    /// </summary>
    internal sealed class Privilege
    {
        /// <summary>
        /// Adjust rights change privileges; query rights are needed because AdjustTokenPrivileges
        /// is asked to return the previous state.
        /// </summary>
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;
        private const uint SePrivilegeEnabled = 0x00000002;
        /// <summary>
        /// Error code from OpenThreadToken when the thread is not impersonating and so has no token
        /// of its own.
        /// </summary>
        private const int ErrorNoToken = 1008;
        /// <summary>
        /// AdjustTokenPrivileges reports success with this last error when the token does not hold
        /// the privilege at all.
        /// </summary>
        private const int ErrorNotAllAssigned = 1300;

        private readonly string _name;
        /// <summary>
        /// Looked up once by the constructor; a name the system does not know makes the constructor
        /// throw.
        /// </summary>
        private readonly LUID _luid;

        private SafeTokenHandle _token;
        /// <summary>
        /// The state AdjustTokenPrivileges handed back, written back to the token by Revert.
        /// </summary>
        private TOKEN_PRIVILEGE _previousState;
        private bool _stateWasChanged;
        private bool _isImpersonating;

        public Privilege(string privilegeName)
        {
            _name = privilegeName;
            // A null system name looks the privilege up on the local machine.
            if (!NativeMethods.LookupPrivilegeValue(null, privilegeName, out _luid))
            {
                throw new Win32ApiFailedException(privilegeName, Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// True after Enable changed the token or started an impersonation, until Revert.
        /// </summary>
        public bool NeedToRevert => _stateWasChanged || _isImpersonating;

        public void Enable()
        {
            OpenThreadToken();

            var newState = new TOKEN_PRIVILEGE
            {
                PrivilegeCount = 1,
                Privilege = new LUID_AND_ATTRIBUTES { Luid = _luid, Attributes = SePrivilegeEnabled }
            };
            var previousState = new TOKEN_PRIVILEGE();
            uint returnLength = 0;

            bool adjusted = NativeMethods.AdjustTokenPrivileges(
                _token, false, ref newState, (uint)Marshal.SizeOf(typeof(TOKEN_PRIVILEGE)), ref previousState, ref returnLength);
            // Read at once, because a successful call still sets the last error, and 1300 is the
            // only way to see that nothing was granted.
            int error = Marshal.GetLastWin32Error();
            if (!adjusted || error == ErrorNotAllAssigned)
            {
                // Undoes the impersonation and closes the handle before throwing; _stateWasChanged
                // is still false, so Revert writes nothing to the token.
                Revert();
                // On a successful call with code 1300, the reported error is 1300 rather than the
                // raw last error.
                throw new Win32ApiFailedException(_name, adjusted ? ErrorNotAllAssigned : error);
            }

            // An empty previous state means the privilege was on already and nothing changed.
            _previousState = previousState;
            _stateWasChanged = previousState.PrivilegeCount != 0;
            // Example: the privilege is already on in an existing thread token, so PrivilegeCount
            // is 0, NeedToRevert is false and the handle is closed here.
            if (!NeedToRevert)
            {
                _token.Dispose();
                _token = null;
            }
        }

        public void Revert()
        {
            try
            {
                if (_stateWasChanged)
                {
                    var ignored = new TOKEN_PRIVILEGE();
                    uint returnLength = 0;
                    // The state returned from this restoring call is not needed and goes to
                    // ignored.
                    if (!NativeMethods.AdjustTokenPrivileges(
                        _token, false, ref _previousState, (uint)Marshal.SizeOf(typeof(TOKEN_PRIVILEGE)), ref ignored, ref returnLength))
                    {
                        throw new Win32ApiFailedException(_name, Marshal.GetLastWin32Error());
                    }

                    // Stays true when the restore throws, so NeedToRevert still reports the
                    // unrestored change.
                    _stateWasChanged = false;
                }
            }
            finally
            {
                // Runs even when the restore throws, so the impersonation always ends and the
                // handle is closed.
                if (_isImpersonating)
                {
                    NativeMethods.RevertToSelf();
                    _isImpersonating = false;
                }

                if (_token != null)
                {
                    _token.Dispose();
                    _token = null;
                }
            }
        }

        private void OpenThreadToken()
        {
            SafeTokenHandle token;
            // openAsSelf is true, so the access check uses the process's security context rather
            // than the thread's.
            if (!NativeMethods.OpenThreadToken(NativeMethods.GetCurrentThread(), TokenAdjustPrivileges | TokenQuery, true, out token))
            {
                int error = Marshal.GetLastWin32Error();
                token.Dispose();
                if (error != ErrorNoToken)
                {
                    throw new Win32ApiFailedException(_name, error);
                }

                // No thread token: take a copy of the process token for this thread only.
                if (!NativeMethods.ImpersonateSelf(SecurityImpersonationLevel.Impersonation))
                {
                    throw new Win32ApiFailedException(_name, Marshal.GetLastWin32Error());
                }

                // Set before the second open so that the Revert in its failure path ends this
                // impersonation.
                _isImpersonating = true;
                if (!NativeMethods.OpenThreadToken(NativeMethods.GetCurrentThread(), TokenAdjustPrivileges | TokenQuery, true, out token))
                {
                    error = Marshal.GetLastWin32Error();
                    token.Dispose();
                    Revert();
                    throw new Win32ApiFailedException(_name, error);
                }
            }

            _token = token;
        }
    }
}
