/*
 * Describes a server by address, port and display name, together with its root folders, which
 * start as an empty list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A vSphere server with its root folders.
    /// </summary>
    public class EsxServerFoldersSummary
    {
        public EsxServerFoldersSummary()
        {
            Folders = new Collection<EsxFolderSummary>();
        }

        public string Server { get; set; }

        public int Port { get; set; }

        public string DisplayName { get; set; }

        public ICollection<EsxFolderSummary> Folders { get; set; }
    }
}
