/*
 * Media choice and reuse options; the zero defaults are AnyMediaNotInGroup and Never.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
	public enum TargetMediaBy
	{
		AnyMediaNotInGroup = 0,
		AnyMedia = 1,
		SpecificMediaId = 2,
		MediaInGroup = 3
	}

	public enum ReuseMedia
	{
		Never = 0,
		Any = 1
	}
}
