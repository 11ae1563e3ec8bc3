using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// The virtual machine (by name) whose disks are prepared for or released from access.
    /// </summary>
    [DataContract]
    public class AccessParameters
    {
        public AccessParameters(string machineName, ConnectParameters connectParameters)
        {
            MachineName = machineName;
            ConnectParameters = connectParameters;
        }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public ConnectParameters ConnectParameters { get; set; }
    }
}
