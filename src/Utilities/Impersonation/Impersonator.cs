using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Replay.Common.Contracts.Utilities.Impersonation;

namespace Replay.Common.Implementation.Utilities.Impersonation
{
    /// <summary>
    /// Logs the user on and impersonates them on this thread until disposed. A failed logon
    /// throws Win32Exception with the LogonUser error.
    /// </summary>
    public sealed class Impersonator : IDisposable
    {
        private const int Logon32ProviderDefault = 0;

        private IntPtr _token;

        private WindowsImpersonationContext _context;

        public Impersonator(string userName, string domainName, string password, LogonType logonType)
        {
            if (!LogonUser(userName, domainName, password, (int)logonType, Logon32ProviderDefault, out _token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                using (var identity = new WindowsIdentity(_token))
                {
                    _context = identity.Impersonate();
                }
            }
            catch
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
                throw;
            }
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context.Dispose();
                _context = null;
            }

            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
