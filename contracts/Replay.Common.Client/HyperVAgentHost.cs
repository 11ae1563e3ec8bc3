// Stands in for the Hyper-V host that the product's Hyper-V agent (HyperVAgent.exe) runs on and
// drives, which can't be had here: its file system is a folder of this machine (a host path
// "C:\VMs\web\disk0.vhd" or "/vms/web/disk0.vhd" is the file C/VMs/web/disk0.vhd or
// vms/web/disk0.vhd under it), its virtual machines a list in memory. The agent's clients
// (HyperVAgentManagementClient, VirtualDiskManagementClient) work on it; a program or test names
// its virtual networks and processor count and reads its machines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Client
{
    public class HyperVAgentHost : IHyperVWmiVirtualMachineFactory
    {
        private readonly string _folder;
        private readonly List<HyperVAgentHostMachine> _machines = new List<HyperVAgentHostMachine>();

        public HyperVAgentHost(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The host's virtual switches, none at first.
        /// </summary>
        public IList<string> VirtualNetworks { get; } = new List<string>();

        /// <summary>
        /// The most processors a machine may have: this machine's count at first.
        /// </summary>
        public int ProcessorCount { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// A copy of the list of the host's machines.
        /// </summary>
        public IList<HyperVAgentHostMachine> Machines
        {
            get
            {
                lock (_machines)
                {
                    return _machines.ToList();
                }
            }
        }

        /// <summary>
        /// A machine that is attached by InitializeAndAttach or Attach; the host's address,
        /// credentials and port are the agent's own and not used.
        /// </summary>
        public IHyperVWmiVirtualMachine Create(
            string hyperVServerAddress, string userName, string password, string location, uint port, HyperVExtendedParameters extendedParameters,
            Version hyperVAgentVersion, CancellationToken cancellationToken)
        {
            return new HyperVAgentHostVirtualMachine(this, extendedParameters);
        }

        public IHyperVWmiVirtualMachine CreateForVirtualAppliance(
            string hyperVServerAddress, string userName, string password, string location, uint port, HyperVExtendedParameters extendedParameters,
            Version hyperVAgentVersion, CancellationToken cancellationToken)
        {
            return Create(hyperVServerAddress, userName, password, location, port, extendedParameters, hyperVAgentVersion, cancellationToken);
        }

        /// <summary>
        /// The file of this machine that holds the host's file at the path.
        /// </summary>
        public string GetLocalPath(string hostPath)
        {
            string relativePath = hostPath.Replace(":", string.Empty).Replace('\\', Path.DirectorySeparatorChar);
            return Path.Combine(_folder, relativePath.TrimStart(Path.DirectorySeparatorChar));
        }

        internal HyperVAgentHostMachine Find(Func<HyperVAgentHostMachine, bool> predicate)
        {
            lock (_machines)
            {
                return _machines.FirstOrDefault(predicate);
            }
        }

        internal void Add(HyperVAgentHostMachine machine)
        {
            lock (_machines)
            {
                _machines.Add(machine);
            }
        }

        internal void Remove(HyperVAgentHostMachine machine)
        {
            lock (_machines)
            {
                _machines.Remove(machine);
            }
        }
    }
}
