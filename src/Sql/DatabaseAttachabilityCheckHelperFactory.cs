/*
 * Returns a new DatabaseAttachabilityCheckHelper on every Create call, with no cached instance.
 */
namespace Replay.Common.Implementation.Sql
{
	public class DatabaseAttachabilityCheckHelperFactory : IDatabaseAttachabilityCheckHelperFactory
	{
		public AttachabilityCheck.IDatabaseAttachabilityCheckHelper Create()
		{
			return new AttachabilityCheck.DatabaseAttachabilityCheckHelper();
		}
	}
}
