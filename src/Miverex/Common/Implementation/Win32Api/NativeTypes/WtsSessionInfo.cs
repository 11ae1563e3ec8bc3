/*
 * Holds one session entry, with id, station name and connection state, in default sequential
 * layout.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "It's ok")]
    public struct WtsSessionInfo
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "It's ok")]
        public int SessionID;

        /// <summary>
        /// LPStr marshals this field as a pointer to an ANSI string. That gives the
        /// narrow-character form, unlike the inline UTF-16 buffers in WtsInfo.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "It's ok")]
        [MarshalAs(UnmanagedType.LPStr)]
        public string WinStationName;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "It's ok")]
        public WtsConnecstateClass State;
    }
}
