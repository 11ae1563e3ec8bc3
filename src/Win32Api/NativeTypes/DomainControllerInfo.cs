/*
 * Mirrors the native DOMAIN_CONTROLLER_INFO structure so the marshaller can copy it field by
 * field. With sequential layout, each field maps to the native struct in declaration order, so
 * reordering, adding or removing fields shifts every later offset.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage(
        "Microsoft.Performance",
        "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "This is for P/Invoke only; I'll never need these")]
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    public struct DomainControllerInfo
    {
        /// <summary>
        /// LPTStr resolves to a wide-string pointer here because the struct's CharSet is Unicode;
        /// changing CharSet would change how every string field is read.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string DomainControllerName;

        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string DomainControllerAddress;

        /// <summary>
        /// Kept as a raw UInt32, so callers interpret the address type code themselves.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public UInt32 DomainControllerAddressType;

        /// <summary>
        /// A 16-byte Guid sits between the address type and DomainName, so its position fixes the
        /// offsets of all the fields after it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public Guid DomainGuid;

        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string DomainName;

        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string DnsForestName;

        /// <summary>
        /// Raw bit flags held as a plain UInt32 rather than a typed enum.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public UInt32 Flags;

        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string DcSiteName;

        /// <summary>
        /// Any string field comes back null when the native pointer for it is null, so check before
        /// use.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public string ClientSiteName;
    }
}
