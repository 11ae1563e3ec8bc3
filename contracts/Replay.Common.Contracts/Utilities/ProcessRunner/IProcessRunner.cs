using System;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    /// <summary>
    /// One run of a process whose output goes to a status writer.
    /// </summary>
    public interface IProcessRunner : IDisposable
    {
        int ExitCode { get; }

        /// <summary>The id of the started process.</summary>
        int ProcessId { get; }

        void Start();

        /// <summary>
        /// Waits until the process has exited and its output has been delivered; throws
        /// InvalidOperationException when the process failed.
        /// </summary>
        void Wait();
    }
}
