namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Where a machine stands after being exported as a virtual machine.
    /// </summary>
    public enum MachineStatus
    {
        /// <summary>
        /// Not an exported machine (the value of fresh settings).
        /// </summary>
        None = 0,

        /// <summary>
        /// Exported; the first boot's scripts have not run yet.
        /// </summary>
        FirstBootAfterExportForVmMachine,

        /// <summary>
        /// Exported; the first boot's scripts have been run.
        /// </summary>
        PassedFirstBootAfterExportForVmMachine
    }
}
