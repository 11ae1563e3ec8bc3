/*
 * Defines the delegate signature that native WIM code calls back with a message id, two values and
 * user data.
 */
namespace Replay.Common.Implementation.Win32Api
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Implementation.Win32Api.NativeTypes;

    internal delegate ulong WimMessageCallback(WimCallbackMessage dwMessageId, ulong wParam, ulong lParam, IntPtr pvUserData);
}
