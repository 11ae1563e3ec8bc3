/*
 * Factory that yields the managed HashAlgorithmsNet implementation of IHashAlgorithms.
 */
namespace Replay.Common.Implementation.HashAlgorithms {
	public class HashAlgorithmsFactoryNet : IHashAlgorithmsFactory {
		public IHashAlgorithms Create() {
			return new HashAlgorithmsNet();
		}
	}
}
