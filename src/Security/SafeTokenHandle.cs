/*
 * Wraps an owned native handle so that releasing the wrapper closes it through
 * NativeMethods.CloseHandle; the define keeps the conditional SuppressMessage attribute in the
 * build.
 */
#define CODE_ANALYSIS

#region

using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using Replay.Common.Implementation.Win32Api;

#endregion

namespace Replay.Common.Implementation.Security
{
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
		#region Constructors

		/// <summary>
		/// Passing true to the base marks the handle as owned, so ReleaseHandle runs on dispose
		/// unless the value is 0 or -1.
		/// </summary>
		internal SafeTokenHandle(IntPtr handle)
			: base(true)
		{
			SetHandle(handle);
		}

		private SafeTokenHandle()
			: base(true)
		{
		}

		#endregion

		#region Properties

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode",
			Justification = "The SafeHandle idiom requires an InvalidHandle static property; who am I to buck the idiom?")]
		internal static SafeTokenHandle InvalidHandle => new SafeTokenHandle(IntPtr.Zero);

		#endregion

		#region Methods

		protected override bool ReleaseHandle()
		{
			return
				NativeMethods
					.CloseHandle(handle);
		}

		#endregion
	}
}
