/*
 * Tags an exported configuration file with its kind, telling the machine definition from other
 * exported files.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [DataContract]
    public class HyperVVirtualMachineConfigurationFile : VirtualMachineConfigurationFile
    {
        [DataMember]
        public HyperVConfigurationFileType FileType { get; set; }
    }
}
