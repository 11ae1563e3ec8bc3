namespace Replay.Common.Implementation.Sql
{
    using Replay.Common.Implementation.Sql.AttachabilityCheck;

    /// <summary>Represents the contract for a DatabaseAttachabilityCheckHelperFactory.</summary>
    public interface IDatabaseAttachabilityCheckHelperFactory
    {
        /// <summary>Creates an instance of <see cref="IDatabaseAttachabilityCheckHelper"/>.</summary>
        /// <returns>The created instance.</returns>
        IDatabaseAttachabilityCheckHelper Create();
    }
}
