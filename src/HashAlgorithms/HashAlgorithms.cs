/*
 * Gives static access to MD5, SHA-256 and CRC-32 hash lengths and to hash calculations over
 * unmanaged memory, forwarding each call to one IHashAlgorithms implementation. The static
 * constructor picks that implementation through the container's IHashAlgorithmsFactory before any
 * member is first used. Init can later replace it with another factory's product.
 */
using System;
using Replay.Common.Ioc;

namespace Replay.Common.Implementation.HashAlgorithms {
	/// <summary>
	/// Hash algorithms to calculate/check file consistency
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Same as in the Native Wrapper")]
	public static class HashAlgorithms {
		private static IHashAlgorithms _hashAlgorithms;

		static HashAlgorithms() {
			Init(Container.Current.Resolve<IHashAlgorithmsFactory>());
		}

		// MD5
		public static uint MD5HashLength {
			get {
				return _hashAlgorithms.MD5HashLength;
			}
		}

		// SHA-256
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "SHA", Justification = "Goes from the standard lib.")]
		public static uint SHA256HashLength {
			get {
				return _hashAlgorithms.SHA256HashLength;
			}
		}

		// CRC-32
		public static uint Crc32HashLength {
			get {
				return _hashAlgorithms.CRC32HashLength;
			}
		}

		/// <summary>
		/// Calling Init still triggers the static constructor first, so the container must be able
		/// to resolve a factory even when Init is used to choose one; the value from Init then
		/// overwrites it.
		/// </summary>
		public static void Init(IHashAlgorithmsFactory factory) {
			_hashAlgorithms = factory.Create();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "SHA", Justification = "Goes from the standard lib.")]
		public static void CalculateMD5Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			// buffer must hold length bytes, and result receives hashLength bytes of the digest.
			_hashAlgorithms.CalculateMD5Hash(buffer, length, result, hashLength);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "SHA", Justification = "Goes from the standard lib.")]
		public static void CalculateSHA256Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			_hashAlgorithms.CalculateSHA256Hash(buffer, length, result, hashLength);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "CRC", Justification = "Goes from the standard lib.")]
		public static void CalculateCrc32Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength) {
			_hashAlgorithms.CalculateCRC32Hash(buffer, length, result, hashLength);
		}
	}
}
