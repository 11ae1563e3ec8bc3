using System.Net.NetworkInformation;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A device of the local network (an ARP table entry).
    /// </summary>
    public class DeviceInfo
    {
        public PhysicalAddress PhysicalAddress { get; set; }

        public string DeviceName { get; set; }

        public ServerType DeviceType { get; set; }
    }
}
