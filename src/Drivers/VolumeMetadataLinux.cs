/*
 * Holds an immutable record of a volume's ID, state flags, three epoch counters and an export
 * flag, sealed by a checksum computed in the constructor. The checksum is a sum of the struct's
 * marshaled bytes. It skips the leading bytes that the checksum field itself occupies.
 * VerifyChecksum recomputes that sum and throws on a mismatch. Equality compares every field,
 * including the checksum, and the hash code is the checksum.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using Replay.Logging;

namespace Replay.Common.Implementation.Drivers
{
	public struct VolumeMetadataLinux
	{
		private readonly uint _checksum;
		private readonly System.Guid _id;
		private readonly VolumeStateFlagsLinux _state;
		private readonly uint _epoch;
		private readonly uint _previousEpoch;
		private readonly uint _restoredEpoch;
		private readonly bool _wasExported;
		/// <summary>
		/// Never assigned, so Dummy is the default value with every field zero; its stored checksum
		/// of zero matches the sum of its all-zero bytes.
		/// </summary>
		private static readonly VolumeMetadataLinux _dummy;

		public VolumeMetadataLinux(System.Guid id, VolumeStateFlagsLinux volumeStateFlags, UInt32 epoch, UInt32 previousEpoch, UInt32 restoredEpoch, bool wasExported)
		{
			_id = id;
			_state = volumeStateFlags;
			_epoch = epoch;
			_previousEpoch = previousEpoch;
			_restoredEpoch = restoredEpoch;
			_wasExported = wasExported;

			// A struct constructor must assign every field before it can call an instance method
			// such as CalculateChecksum.
			_checksum = 0;
			_checksum = CalculateChecksum();
		}

		public UInt32 Checksum
		{
			get { return _checksum; }
		}

		public Guid Id
		{
			get { return _id; }
		}

		public VolumeStateFlagsLinux VolumeStateFlags
		{
			get { return _state; }
		}

		public UInt32 Epoch
		{
			get { return _epoch; }
		}

		public UInt32 PreviousEpoch
		{
			get { return _previousEpoch; }
		}

		public UInt32 RestoredEpoch
		{
			get { return _restoredEpoch; }
		}

		public bool WasExported
		{
			get { return _wasExported; }
		}

		public static VolumeMetadataLinux Dummy
		{
			get { return _dummy; }
		}

		public void VerifyChecksum(ILogger logger = null)
		{
			var actualChecksum = CalculateChecksum();
			if (actualChecksum != Checksum)
			{
				if (logger != null)
				{
					logger.Error("Volume metadata is corrupted: Checksum '{0}', guid '{1}', flags '{2}', epoch '{3}', previous epoch '{4}', restored epoch '{5}', was exported '{6}'.", Checksum, Id, VolumeStateFlags, Epoch, PreviousEpoch, RestoredEpoch, WasExported);
				}

				// The logger call runs first so the field values are recorded even though the
				// exception text carries only the two checksums.
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Actual checksum is '{0}' but expected checksum is '{1}'. Volume metadata object is corrupted", actualChecksum, Checksum));
			}
		}

		public bool Equals(VolumeMetadataLinux other)
		{
			return
				this == other;
		}

		public static bool operator ==(VolumeMetadataLinux left, VolumeMetadataLinux right)
		{
			return
				left.Id == right.Id &&
				left.VolumeStateFlags == right.VolumeStateFlags &&
				left.Epoch == right.Epoch &&
				left.PreviousEpoch == right.PreviousEpoch &&
				left.RestoredEpoch == right.RestoredEpoch &&
				left.WasExported == right.WasExported &&
				left.Checksum == right.Checksum;
		}

		public static bool operator !=(VolumeMetadataLinux left, VolumeMetadataLinux right)
		{
			return !(left == right);
		}

		[SuppressMessage("Microsoft.Usage", "CA2231:OverloadOperatorEqualsOnOverridingValueTypeEquals")]
		public override bool Equals(object obj)
		{
			if ((obj is VolumeMetadataLinux))
			{
				VolumeMetadataLinux other = (VolumeMetadataLinux)obj;
				return this == other;
			}

			return false;
		}

		public override int GetHashCode()
		{
			// Equal values have equal checksums, so this stays consistent with the == operator.
			return (int)Checksum;
		}

		private UInt32 CalculateChecksum()
		{
			UInt32 checksum = 0;
			var bytesToCalculateChecksum = new byte[Marshal.SizeOf(GetType())];

			GCHandle handle = GCHandle.Alloc(bytesToCalculateChecksum, GCHandleType.Pinned);
			try
			{
				// The buffer is newly allocated, so no earlier marshaled contents need freeing.
				Marshal.StructureToPtr(this, handle.AddrOfPinnedObject(), false);
				// The loop starts after the checksum's own bytes, which is 4 for a uint, so the
				// stored checksum never feeds into itself; if the bytes from index 4 on were 1, 2
				// and 3, the result would be 6.
				for (var index = Marshal.SizeOf(Checksum.GetType()); index < bytesToCalculateChecksum.Length; index++)
				{
					checksum += bytesToCalculateChecksum[index];
				}
			}
			finally
			{
				handle.Free();
			}

			return checksum;
		}
	};
}
