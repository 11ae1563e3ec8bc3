using System;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling
{
    /// <summary>
    /// A backup task could not be scheduled or started.
    /// </summary>
    public class WindowsBackupSchedulerException : Exception
    {
        public WindowsBackupSchedulerException(string message)
            : base(message)
        {
        }
    }
}
