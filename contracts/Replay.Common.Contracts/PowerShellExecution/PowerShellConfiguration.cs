using System.Runtime.Serialization;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// The "PowerShell" settings of the PowerShell execution service.
    /// </summary>
    [DataContract]
    public class PowerShellConfiguration
    {
        /// <summary>
        /// The folder the scripts are read from.
        /// </summary>
        [DataMember]
        public string ScriptsDirectory { get; set; }

        [DataMember]
        public MachineStatus MachineStatusInfo { get; set; }

        /// <summary>
        /// Whether scripts run in a WSMan runspace instead of a separate PowerShell process.
        /// </summary>
        [DataMember]
        public bool IsRunInRemoteRunspace { get; set; }
    }
}
