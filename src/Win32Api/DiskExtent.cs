/*
 * Value type for a span of bytes on a numbered disk; two extents count as equal only when disk
 * number, starting offset and length all match, and every equality member goes through the ==
 * operator.
 */
using Replay.Common.Contracts.Storage.Win32Api;

namespace Replay.Common.Implementation.Win32Api
{
	// [CodeAnalysis] value (struct) implements Equals and GetHashCode
	// However, there are no obligation to implement ToString, until use it really.
	public struct DiskExtent : IDiskExtent
	{
		public uint DiskNumber { get; set; }

		public ulong StartingOffset { get; set; }

		public ulong ExtentLength { get; set; }

		public static bool operator == (DiskExtent leftHandSide, DiskExtent rightHandSide)
		{
			return
				leftHandSide.DiskNumber == rightHandSide.DiskNumber &&
				leftHandSide.StartingOffset == rightHandSide.StartingOffset&& 
				leftHandSide.ExtentLength == rightHandSide.ExtentLength;
		}

		public static bool operator !=(DiskExtent leftHandSide, DiskExtent rightHandSide)
		{
			return !(leftHandSide == rightHandSide);
		}

		public override bool Equals(object obj)
		{
			return obj is DiskExtent && this == (DiskExtent)obj;
		}

		/// <summary>
		/// XOR of the three field hashes, so extents that compare equal under == always give the
		/// same hash.
		/// </summary>
		public override int GetHashCode()
		{
			return
				DiskNumber.GetHashCode() ^
				StartingOffset.GetHashCode() ^
				ExtentLength.GetHashCode();
		}
	}
}
