/*
 * Contract for one Oracle instance: Connect, then queries for metadata, backup and mount state,
 * estimated backup sizes, log sequence numbers and SCNs. It is IDisposable, so callers can wrap it
 * in using.
 */
using System;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Works on one Oracle instance over one connection.
    /// </summary>
    public interface IOracleInteractionHelper : IDisposable
    {
        void Connect();

        void FillOracleInstanceMetadata(OracleInstance instance);

        bool IsBackupModeEnabled();

        bool IsDatabaseMountedButNotOpened();

        bool IsConnectedUnderSysadminPermissions();

        ulong GetEstimatedOracleBaseBackupMaxSize();

        ulong GetEstimatedOracleIncrementalBackupMaxSize();

        long GetFirstLogSequenceNumber();

        long GetLastLogSequenceNumber();

        long GetCurrentScn();

        long GetScnOfNextArchivedLog();

        /// <summary>
        /// Turns an SCN, such as one from GetCurrentScn, into a time.
        /// </summary>
        DateTime GetTimeByScn(long scn);
    }
}
