/*
 * Locates a VirtualBox machine on a remote Linux host. It adds the host, port, timeout and login
 * to the base location's path, name and UUID.
 */
namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VirtualBox machine on a remote Linux host, reached over SSH as UserName.
    /// </summary>
    public class VirtualBoxRemoteLinuxVirtualMachineLocation : VirtualBoxVirtualMachineLocation
    {
        public VirtualBoxRemoteLinuxVirtualMachineLocation(string path, string name, string host, string userName, string password,
            string uuid, uint port, uint timeout)
            : base(path, name, uuid)
        {
            Host = host;
            UserName = userName;
            Password = password;
            Port = port;
            Timeout = timeout;
        }

        public string Host { get; }

        public uint Port { get; }

        public uint Timeout { get; }

        /// <summary>
        /// For example, host "h1", path "/vms" and name "web" give the description "h1:/vms/web".
        /// </summary>
        public override string Description => Host + ":" + Path + "/" + Name;
    }
}
