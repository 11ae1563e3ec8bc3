/*
 * Factory that yields the native-wrapper implementation of IHashAlgorithms.
 */
namespace Replay.Common.Implementation.HashAlgorithms {
	public class HashAlgorithmsFactoryNative : IHashAlgorithmsFactory {
		public IHashAlgorithms Create() {
			return new HashAlgorithmsNative();
		}
	}
}
