/*
 * Declares a factory that yields an IHashAlgorithms instance per Create call.
 */
namespace Replay.Common.Implementation.HashAlgorithms
{
	public interface IHashAlgorithmsFactory
	{
		IHashAlgorithms Create();
	}
}
