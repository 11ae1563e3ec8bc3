// Stands in for the product's WCF client factory (Replay.Common.Client) and for the service it
// reaches here, the VMware proxy process (VMwareProxy.Service.exe) with VMware's disk library
// (VDDK) inside, which can't be had: each client's VddkApiManagement is a disk library in this
// process that keeps disks as files (see VddkApiManagementCommonClient).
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
        public CommonClientFactory(string datastoresFolder)
        {
            _datastoresFolder = datastoresFolder;
        }

        /// <summary>
        /// A client of the proxy process at the address; each client stands for a new process, so
        /// the handles of an earlier one are unknown to it.
        /// </summary>
        public ICommonClient Create(Uri address)
        {
            return new CommonClient(address, new VddkApiManagementCommonClient(_datastoresFolder));
        }
    }
}
