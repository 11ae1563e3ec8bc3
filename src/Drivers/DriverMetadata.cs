/*
 * Declares a value type laid out for the interop marshaler, so it can be copied field by field to
 * or from an unmanaged buffer of the same shape. Fields sit in declaration order: five UInt32
 * values at offsets 0 to 19, DeviceGuid at 20 to 35, LogPath at 36 to 291, and the two trailing
 * UInt32 values at 292 to 299. That gives a Marshal.SizeOf of 300 bytes. Reordering, retyping or
 * resizing any field changes this layout.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.Drivers
{
	/// <summary>
	/// Pack = 4 places DeviceGuid at offset 20 with no padding. CharSet.Unicode gives LogPath two
	/// bytes per character, 256 bytes in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
		Justification = "Nah")]
	public struct DriverMetadata
	{
		/// <summary>
		/// Feeds LogPath's SizeConst. ByValTStr keeps a terminator inside that space, so at most
		/// 127 characters are carried.
		/// </summary>
		public const UInt32 MaxLogFilePath = 128;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 Checksum;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 Signature;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 Version;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 Epoch;

		[SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms",
			MessageId = "Flags", Justification = "Don't care")]
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 Flags;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public Guid DeviceGuid;

		/// <summary>
		/// Marshalled inline as MaxLogFilePath UTF-16 characters, in line with CharSet.Unicode on the struct.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)MaxLogFilePath)]
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public string LogPath; //Char[MaxLogFilePath]

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 RestoredEpoch;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields",
			Justification = "This is a native structure declaration; deal with it")]
		public UInt32 PreviousEpoch;
	}
}
