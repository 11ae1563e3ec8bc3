namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    /// <summary>
    /// Runs processes on a remote machine.
    /// </summary>
    public interface IRemoteProcessRunner
    {
        /// <summary>
        /// Gets Process Id by path to executable file
        /// </summary>
        /// <param name="processExePath">Unc path to executable file</param>
        /// <returns>Id of process</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ByPath", Justification = "This is correct spelling")]
        uint GetProcessIdByPath(string processExePath);

        /// <summary>
        /// Gets process count for specified process name.
        /// </summary>
        /// <param name="processName">Process name.</param>
        /// <returns>Process count.</returns>
        int GetProcessCountByName(string processName);

        /// <summary>
        /// Starts the process remotely.
        /// </summary>
        /// <param name="processExecutableName">Process executable name.</param>
        /// <param name="commandLine">The command line.</param>
        /// <param name="processLocalBinariesDirectory">Process binaries directory to copy.</param>
        /// <param name="processRemoteBinariesDirectoryOnShare">Process remote binaries directory on share.</param>
        /// <param name="processRemoteBinariesDirectory">Process remote binaries directory.</param>
        void StartProcessRemotely(string processExecutableName, string commandLine, string processLocalBinariesDirectory, string processRemoteBinariesDirectoryOnShare, string processRemoteBinariesDirectory);

        /// <summary>
        /// Attaches to the process.
        /// </summary>
        /// <param name="processExecutableName">Process executable name.</param>
        /// <param name="processRemoteBinariesDirectory">Process remote binaries directory.</param>
        void AttachToProcess(string processExecutableName, string processRemoteBinariesDirectory);

        /// <summary>
        /// Terminates the process.
        /// </summary>
        void TerminateProcessAndDeleteBinaries();

        /// <summary>
        /// Waits the specified until cancellation.
        /// </summary>
        bool Wait(CancellationToken cancellationToken);
    }
}
