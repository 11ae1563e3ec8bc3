/*
 * Numbers the job kinds; None is zero and so is the default value.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
	public enum JobType
	{
		None = 0,
		Backup = 1,
		Restore = 2
	};
}
