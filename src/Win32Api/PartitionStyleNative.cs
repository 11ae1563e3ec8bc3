/*
 * Lists the three partition styles a disk can carry: master boot record, GUID partition table, or
 * raw with no recognised partition table.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Win32Api
{
	//--------------------------------------------------------------------------
	// This enum represents the partition style.
	//--------------------------------------------------------------------------
	public enum PartitionStyleNative
	{
		/// <summary>
		/// The values are implicit, so MBR is 0, GPT is 1 and RAW is 2; reordering the members
		/// would change those numbers.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "MBR", Justification = "It looks ugly in mixed case")]
		MBR,

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "GPT", Justification = "It looks ugly in mixed case")]
		GPT,

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "RAW", Justification = "It looks ugly in mixed case")]
		RAW
	}
}
