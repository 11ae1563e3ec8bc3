using System.ComponentModel;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// The product's scripts; each member's Description is the script's file name in the scripts
    /// folder (the name is made up: the real one is unknown).
    /// </summary>
    public enum ScriptName
    {
        [Description("Run-On-Exported-VM-First-Boot.ps1")]
        RunOnExportedVmFirstBoot
    }
}
