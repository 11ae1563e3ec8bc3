/*
 * Numbers selection-set kinds; Backup is zero, so a default value means Backup.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
	public enum SelectionSetType
	{
		Backup = 0,
		Restore = 1,
		TargetSet = 2
	}
}
