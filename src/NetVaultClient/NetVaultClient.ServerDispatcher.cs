using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Implementation.NetVaultClient.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// Implements <see cref="INetVaultClient"/>.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {      
        /// <summary>
        /// Gets saveset media from NetVault backup system
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <param name="saveSetId">Saveset identifier</param>
        /// <returns>List with saveset media</returns>
        public IEnumerable<SaveSetMedia> GetMedia(string server, long saveSetId)
        {
            // Each public method resolves the dispatcher for the server, so the first call for a
            // server creates its connection and later calls reuse it.
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetMedia(saveSetId);
        }

        /// <summary>
        /// Gets a list of all plugins and their description on serverPlugins
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <returns>List of server plugins</returns>
        public IEnumerable<PluginTreeNode> GetPlugins(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetPlugins();
        }      

        /// <summary>
        /// Gets a <see cref="ServerCapabilities"/> object built from info in saveset media
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <returns>ServerCapabilities object with the server capabilities</returns>
        public ServerCapabilities GetServerCapabilities(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetServerCapabilities();
        }

        /// <summary>
        /// Gets a list of current NetVault backup system jobs, including their schedule, target, selection
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <returns>List of backup jobs definitions currently scheduled on the server</returns>
        public IEnumerable<JobDefinition> GetJobDefinitions(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetJobDefinitions();
        }

        /// <summary>
        /// Gets the result of the job execution
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <param name="jid">Job ID</param>
        /// <param name="sid">Instance ID for the job</param>
        /// <returns>JobPhaseStatus object that represents the result of the different job phases</returns>
        public JobPhaseStatus GetJobPhaseStatus(string server, long jid, long sid)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetJobPhaseStatus(jid, sid);
        }

        /// <summary>
        /// Gets NetVault backup system job runs 
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <param name="jobId">Job ID</param>  
        /// <returns>List of jobs executions</returns>
        public IEnumerable<JobHistory> GetJobHistoryRun(string server, long jobId)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetJobHistoryRun(jobId);
        }

        /// <summary>
        /// Gets NetVault backup system job history
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <returns>List of jobs </returns>
        public IEnumerable<JobHistory> GetJobsHistory(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetJobsHistory();
        }
        /// <summary>
        /// Gets the backup job advanced options available on NetVault backup system
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <returns>List of backup job advanced options</returns>
        public IEnumerable<BackupJobAdvancedOption> GetBackupJobAdvancedOption(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetBackupJobAdvancedOption();
        }

        /// <summary>
        /// Gets the <see cref="RemovableMedia"/> with the specified media label from the server
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <param name="mediaLabel">Media label</param>
        /// <returns><see cref="RemovableMedia"/> object</returns>
        public RemovableMedia GetRemovableMedia(string server, string mediaLabel)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetRemovableMedia(mediaLabel);
        }

        /// <summary>
        /// Returns every removable media item the server reports, using the same per-server
        /// dispatcher as GetRemovableMedia.
        /// </summary>
        public IEnumerable<RemovableMedia> GetListOfRemovableMedia(string server)
        {
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetListOfRemovableMedia();
        }

        /// <summary>
        /// Gets the drive name from the specfied connection by the user
        /// </summary>
        /// <param name="server">NetVaultBackup server</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="drive">DriveInfo object</param>
        /// <returns>The drive name from the specified connection by the user</returns>
        public string GetDriveName(string server, string userName, string password, DriveInfo drive)
        {
            // The user name and password go to the dispatcher with this call only; the cached
            // dispatcher is shared by server name, not by user.
            NVToolsDispatcher dispatcher = this.GetDispatcher(server);
            return dispatcher.GetDriveName(userName, password, drive);
        }

        #region Public and internal (for testing)members

        /// <summary>
        /// Gets the <see cref="NVToolsDispatcher"/> object
        /// </summary>
        /// <param name="server">The NetVaultBackup server (IP or names) to get the information from</param>
        /// <returns><see cref="NVToolsDispatcher"/> object</returns>
        public NVToolsDispatcher GetDispatcher(string server)
        {
            // Checked first: any dispatcher in Dispatchers for this server is returned, so the
            // pooled dispatchers below are never looked up or created for that server.
            NVToolsDispatcher mockDispatcher = null;
            // Both lookups use the lower-cased server name, so "HOST" and "host" share one
            // dispatcher; the name is lower-cased with the invariant culture so the key does not
            // change with the current culture. A null server throws here.
            if (this.Dispatchers.TryGetValue(server.ToLowerInvariant(), out mockDispatcher))
            {
                return mockDispatcher;
            }

            // Dispatchers kept here are created on first use and reused for every later call for
            // the same server until Dispose.
            NVToolsDispatcher dispatcher;
            // The lookup and the Add below are not guarded by a lock; two calls racing for a new
            // server can both miss, and the second Add then throws because the key already exists.
            if (!this.dispatchers.TryGetValue(server.ToLowerInvariant(), out dispatcher))
            {
                // The dispatcher gets the server name as the caller passed it; only the key is
                // lower-cased.
                dispatcher = new NVToolsDispatcher(server);
                this.dispatchers.Add(server.ToLowerInvariant(), dispatcher);
            }

            return dispatcher;
        }

        /// <summary>
        /// Releases all resource used by <see cref="NetVaultClient"/>
        /// </summary>
        public void Dispose()
        {
            // Dispose only releases dispatchers in this collection; dispatchers returned from
            // Dispatchers are left to whoever put them there.
            if (this.dispatchers != null)
            {
                foreach (NVToolsDispatcher dispatcher in this.dispatchers.Values)
                {
                    dispatcher.Dispose();
                }
                // After the clear, a later call to GetDispatcher creates a fresh dispatcher
                // instead of handing back one that is already disposed.
                this.dispatchers.Clear();
            }
        }
        #endregion
    }
}
