// Stands in for the product's WCF client factory (Replay.Common.Client) and for the services it
// reaches here, which can't be had: the VMware proxy process (VMwareProxy.Service.exe) with VMware's
// disk library (VDDK) inside, whose disks are files (see VddkApiManagementCommonClient), and the
// Hyper-V agent (HyperVAgent.exe) on a Hyper-V host (see HyperVAgentHost,
// HyperVAgentManagementClient and VirtualDiskManagementClient).
using System;

namespace Replay.Common.Client
{
    public class CommonClientFactory : ICommonClientFactory
    {
        private readonly string _datastoresFolder;

        /// <param name="datastoresFolder">
        /// The folder that holds the server's datastores, one folder each: a path
        /// "[datastore1] vm/disk.vmdk" on a connection to a server is the file
        /// datastore1/vm/disk.vmdk in it.
        /// </param>
        /// <param name="hyperVHostFolder">
        /// The folder that holds the Hyper-V host's files (the datastores folder when none is
        /// given): the host path "C:\VMs\disk0.vhd" is the file C/VMs/disk0.vhd in it.
        /// </param>
        public CommonClientFactory(string datastoresFolder, string hyperVHostFolder = null)
        {
            _datastoresFolder = datastoresFolder;
            HyperVHost = new HyperVAgentHost(hyperVHostFolder ?? datastoresFolder);
        }

        /// <summary>
        /// The Hyper-V host that every client's agent runs on.
        /// </summary>
        public HyperVAgentHost HyperVHost { get; }

        /// <summary>
        /// A client of the proxy process or agent at the address; each client stands for a new
        /// process, so the handles, disk ids and sessions of an earlier one are unknown to it.
        /// </summary>
        public ICommonClient Create(Uri address)
        {
            return new CommonClient(
                address,
                new VddkApiManagementCommonClient(_datastoresFolder),
                new VirtualDiskManagementClient(HyperVHost),
                new HyperVAgentManagementClient(address, HyperVHost));
        }
    }
}
