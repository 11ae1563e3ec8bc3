/*
 * Contract for one SQL Server instance built on SMO types; because it extends IDisposable, whoever
 * obtains an implementation, typically from ISqlInteractionHelperFactory, owns it and must dispose
 * it after Connect and the later calls.
 */
using System;
using System.Collections.Specialized;
using Microsoft.SqlServer.Management.Smo;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Works with one SQL Server instance: reads its metadata and attaches, detaches and drops
    /// databases.
    /// </summary>
    public interface ISqlInteractionHelper : IDisposable
    {
        string InstanceAccount { get; }

        /// <summary>
        /// The SMO Edition enumeration value of the instance's database engine.
        /// </summary>
        Edition EngineEdition { get; }

        void Connect();

        /// <summary>
        /// Writes into the Instance object the caller passes in rather than returning a new one;
        /// useSqlQuery selects how the values are read.
        /// </summary>
        void FillSqlInstanceMetadata(Instance instanceMetadata, bool useSqlQuery);

        bool IsConnectedUnderSysadminPermissions();

        /// <summary>
        /// The files go in a StringCollection, the same collection type SMO's Server.AttachDatabase
        /// accepts.
        /// </summary>
        void Attach(string databaseName, StringCollection databaseFiles);

        void Detach(string databaseName);

        void KillAllProcesses(string databaseName);

        bool IsDatabaseUsedForReplication(string databaseName);

        bool IsDatabaseRecoveryPending(string databaseName);

        bool IsSystemDatabase(string databaseName);

        void RemoveReplication(string databaseName);

        void TakeDatabaseOffline(string databaseName);

        void DropDatabase(string databaseName);
    }
}
