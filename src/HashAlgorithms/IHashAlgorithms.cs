/*
 * Declares MD5, SHA-256 and CRC-32 digests computed over unmanaged memory. Each call takes a
 * source pointer with its length and a result pointer with its size. The three length properties
 * report sizes that callers can use to allocate the result block. Only raw pointers cross this
 * interface, so both blocks must stay allocated and must not move for the whole call.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.HashAlgorithms
{
	public interface IHashAlgorithms
	{
		UInt32 MD5HashLength { get; }

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "SHA",
			Justification = "Originates from the standard lib.")]
		UInt32 SHA256HashLength { get; }

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "CRC",
			Justification = "Originates from the standard lib.")]
		UInt32 CRC32HashLength { get; }

		void CalculateMD5Hash(IntPtr buffer, UInt32 length, IntPtr result, UInt32 hashLength);

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "SHA", Justification = "Originates from the standard lib.")]
		void CalculateSHA256Hash(IntPtr buffer, UInt32 length, IntPtr result, UInt32 hashLength);

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "CRC", Justification = "Originates from the standard lib.")]
		void CalculateCRC32Hash(IntPtr buffer, UInt32 length, IntPtr result, UInt32 hashLength);
	}
}
