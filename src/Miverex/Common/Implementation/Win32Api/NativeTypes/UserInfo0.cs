/*
 * Wraps one user-name string for native calls; CharSet.Unicode makes its default marshaling
 * UTF-16.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is a Win32 API type")]
    public struct UserInfo0
    {
        /// <summary>
        /// As the only field, the string marshals as a single string pointer, so the native struct
        /// is one pointer wide.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string UserName;
    }
}
