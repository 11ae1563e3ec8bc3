/*
 * Describes a vSphere server as the root of an inventory tree that runs from datacenters down to
 * compute resources. Processors, storage policy profiles and connection flags are held alongside.
 */
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A vSphere server: its identity, processors, storage profiles and datacenters.
    /// </summary>
    public class EsxServerSummary
    {
        public EsxServerSummary()
        {
            // Only Datacenters is created here; Processors and StorageProfiles stay null until
            // they are set.
            Datacenters = new Collection<EsxDatacenterSummary>();
        }

        public string Server { get; set; }

        public System.Guid ServerId { get; set; }

        public System.Guid RealServerId { get; set; }

        public int Port { get; set; }

        public string DisplayName { get; set; }

        public bool IsVcenter { get; set; }

        public string ManagementServerAddress { get; set; }

        public ProcessorCollection Processors { get; set; }

        public PbmStorageProfileCollection StorageProfiles { get; set; }

        /// <summary>
        /// Support and connection are separate flags, so profiles can be supported while no
        /// connection is open.
        /// </summary>
        public bool IsPbmSupported { get; set; }

        public bool IsPbmConnected { get; set; }

        public ICollection<EsxDatacenterSummary> Datacenters { get; set; }
    }
}
