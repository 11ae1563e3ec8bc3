using System;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    /// <summary>
    /// One run of a process whose output goes to a status writer.
    /// </summary>
    public interface IProcessRunner : IDisposable
    {
        int ExitCode { get; }

        void Start();

        /// <summary>
        /// Waits until the process has exited and its output has been delivered; throws
        /// InvalidOperationException when the process failed.
        /// </summary>
        void Wait();
    }
}
