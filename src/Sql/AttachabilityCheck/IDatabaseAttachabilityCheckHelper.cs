namespace Replay.Common.Implementation.Sql.AttachabilityCheck
{
    using System.Collections.Generic;
    using System.Threading;
    using Replay.Common.Contracts.Sql;

    /// <summary>
    /// Represents the contract for <see cref="DatabaseAttachabilityCheckHelper"/>.
    /// </summary>
    public interface IDatabaseAttachabilityCheckHelper
    {
        /// <summary>Attaches and detaches a database.</summary>
        /// <param name="databaseName">The database name.</param>
        /// <param name="instanceName">The SQL instance name.</param>
        /// <param name="sqlInteractionHelper">The sql interaction helper.</param>
        /// <param name="filePaths">File paths where fileStream data is stored</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="maxRetries">Maximum number of retries.</param>
        /// <param name="maxDetachRetries">Maximum number of retries on detach.</param>
        /// <param name="maxLengthFileStreamPath">Maximum length for file stream path.</param>
        /// <param name="mountedDatabaseRootPaths">Database root path from where the database has to be attached.</param>
        void CheckDatabase(string databaseName, string instanceName, ISqlInteractionHelper sqlInteractionHelper, IEnumerable<string> filePaths, CancellationToken cancellationToken, uint maxRetries, uint maxDetachRetries, uint maxLengthFileStreamPath, IEnumerable<string> mountedDatabaseRootPaths);
    }
}
