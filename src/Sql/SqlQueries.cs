namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// The T-SQL texts SqlInteractionHelper runs; their columns are the ones its readers read.
    /// </summary>
    internal static class SqlQueries
    {
        /// <summary>
        /// Five result sets, in this order: databases (DBId, DBName, IsAccessible, IsSystemObject,
        /// Status as SMO DatabaseStatus flags), roles (DBId, PrincipalName), full-text catalogs
        /// (DBId, RootPath), file groups (DBId, Id, Name, IsDefault, IsFileStream) and files
        /// (DBId, Size in KB, IsPrimaryFile, Type, DataSpaceId, FileName). Snapshots are left
        /// out; roles, catalogs and file groups are read from the online databases this login can
        /// enter, files from sys.master_files.
        /// </summary>
        public const string SqlSelectMetadata = @"
SET NOCOUNT ON;
CREATE TABLE #Roles (DBId int, PrincipalName sysname);
CREATE TABLE #Catalogs (DBId int, RootPath nvarchar(260));
CREATE TABLE #FileGroups (DBId int, Id int, Name sysname, IsDefault bit, IsFileStream bit);
DECLARE @dbid int, @name sysname, @sql nvarchar(max);
DECLARE dbs CURSOR LOCAL FAST_FORWARD FOR
    SELECT database_id, name FROM sys.databases
    WHERE source_database_id IS NULL AND state = 0 AND HAS_DBACCESS(name) = 1;
OPEN dbs;
FETCH NEXT FROM dbs INTO @dbid, @name;
WHILE @@FETCH_STATUS = 0
BEGIN
    SET @sql = N'USE ' + QUOTENAME(@name) + N';
        INSERT INTO #Roles SELECT @dbid, name FROM sys.database_principals WHERE type = ''R'';
        INSERT INTO #Catalogs SELECT @dbid, path FROM sys.fulltext_catalogs;
        INSERT INTO #FileGroups SELECT @dbid, data_space_id, name, is_default, CASE WHEN type = ''FD'' THEN 1 ELSE 0 END FROM sys.filegroups;';
    BEGIN TRY
        EXEC sp_executesql @sql, N'@dbid int', @dbid = @dbid;
    END TRY
    BEGIN CATCH
    END CATCH;
    FETCH NEXT FROM dbs INTO @dbid, @name;
END;
CLOSE dbs;
DEALLOCATE dbs;

SELECT d.database_id AS DBId,
    d.name AS DBName,
    CAST(CASE WHEN d.state = 0 AND HAS_DBACCESS(d.name) = 1 THEN 1 ELSE 0 END AS bit) AS IsAccessible,
    CAST(CASE WHEN d.name IN ('master', 'model', 'msdb', 'tempdb') OR d.is_distributor = 1 THEN 1 ELSE 0 END AS bit) AS IsSystemObject,
    CASE d.state WHEN 0 THEN 1 WHEN 1 THEN 2 WHEN 2 THEN 8 WHEN 3 THEN 4 WHEN 4 THEN 16 WHEN 5 THEN 256 WHEN 6 THEN 32 ELSE 0 END
        | CASE WHEN d.is_in_standby = 1 THEN 64 ELSE 0 END AS Status
FROM sys.databases d
WHERE d.source_database_id IS NULL
ORDER BY d.database_id;

SELECT DBId, PrincipalName FROM #Roles;

SELECT DBId, RootPath FROM #Catalogs;

SELECT DBId, Id, Name, IsDefault, IsFileStream FROM #FileGroups;

SELECT f.database_id AS DBId,
    CAST(f.size AS bigint) * 8 AS Size,
    CAST(CASE WHEN f.file_id = 1 THEN 1 ELSE 0 END AS bit) AS IsPrimaryFile,
    CAST(f.type AS int) AS Type,
    f.data_space_id AS DataSpaceId,
    f.physical_name AS FileName
FROM sys.master_files f
JOIN sys.databases d ON d.database_id = f.database_id
WHERE d.source_database_id IS NULL;

DROP TABLE #Roles;
DROP TABLE #Catalogs;
DROP TABLE #FileGroups;";

        /// <summary>
        /// For the databases whose ids @databaseIDs holds (xml: &lt;xml&gt;&lt;i id="5" /&gt;...&lt;/xml&gt;)
        /// and that belong to an availability group: DBId, the group's Name, the local replica's
        /// Role (0 resolving, 1 primary, 2 secondary) and Synchronization_Health (2 healthy).
        /// </summary>
        public const string SqlSelectReplicaRoles = @"
SELECT drs.database_id AS DBId,
    ag.name AS Name,
    CAST(ars.role AS int) AS Role,
    CAST(drs.synchronization_health AS int) AS Synchronization_Health
FROM @databaseIDs.nodes('/xml/i') AS ids(i)
JOIN sys.dm_hadr_database_replica_states drs ON drs.database_id = ids.i.value('@id', 'int') AND drs.is_local = 1
JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = drs.replica_id
JOIN sys.availability_groups ag ON ag.group_id = drs.group_id;";
    }
}
