namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VirtualBox machine on a remote Windows host, reached through a share.
    /// </summary>
    public class VirtualBoxRemoteWindowsVirtualMachineLocation : VirtualBoxVirtualMachineLocation
    {
        public VirtualBoxRemoteWindowsVirtualMachineLocation(string path, string name, string shareUserName, string sharePassword, string uuid)
            : base(path, name, uuid)
        {
            ShareUserName = shareUserName;
            SharePassword = sharePassword;
        }

        public string ShareUserName { get; }

        public string SharePassword { get; }
    }
}
