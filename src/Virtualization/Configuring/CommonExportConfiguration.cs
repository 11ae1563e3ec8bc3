namespace Replay.Common.Implementation.Virtualization.Configuring
{
    using System;

    /// <summary>
    /// Represents the Configuration for Common Export Tasks.
    /// </summary>
    [Serializable]
    public class CommonExportConfiguration
    {
        /// <summary>
        /// All default timeouts are in minutes; shutdown cleanup gets one minute so it does not
        /// hold up the stop.
        /// </summary>
        public const uint DefaultRetryOperationTimeoutMinutes = 15;
        public const uint DefaultRetryVddkApiTimeoutMinutes = 15;

        public const uint DefaultCleanUpTimeoutInMinutes = 15;
        public const uint DefaultCleanUpDuringShutdownTimeoutInMinutes = 1;

        /// <summary>
        /// These defaults apply whenever no stored configuration overrides them.
        /// </summary>
        public CommonExportConfiguration()
        {
            RetryFailedOperationTimeoutMinutes = DefaultRetryOperationTimeoutMinutes;
            RetryVddkApiTimeoutMinutes = DefaultRetryVddkApiTimeoutMinutes;
            // Free-space checking stays on unless the setting turns it off.
            SkipFreeSpaceCheck = false;
            CleanUpTimeoutInMinutes = DefaultCleanUpTimeoutInMinutes;
            CleanUpDuringShutdownTimeoutInMinutes = DefaultCleanUpDuringShutdownTimeoutInMinutes;
        }

        /// <summary>
        /// Gets or sets the timeout in minutes for retrying failed operations.
        /// </summary>
        public uint RetryFailedOperationTimeoutMinutes { get; set; }

        /// <summary>
        /// Gets or sets the timeout in minutes for cleaning ALL disks after successful export.
        /// </summary>
        public uint CleanUpTimeoutInMinutes { get; set; }

        /// <summary>
        /// Gets or sets the timeout in minutes for cleaning ALL disks when the CleanUp thread is called during service shutdown.
        /// </summary>
        public uint CleanUpDuringShutdownTimeoutInMinutes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the free space should not be checked.
        /// </summary>
        public bool SkipFreeSpaceCheck { get; set; }

        /// <summary>
        /// Gets or sets the timeout in minutes for retrying failed VDDK api operations.
        /// </summary>
        public uint RetryVddkApiTimeoutMinutes { get; set; }

        /// <summary>
        /// Gets the timeout for retrying failed operations.
        /// </summary>
        public TimeSpan RetryFailedOperationTimeout
        {
            // Converts the stored minutes, so 15 gives a 15-minute TimeSpan.
            get { return TimeSpan.FromMinutes(this.RetryFailedOperationTimeoutMinutes); }
        }

        /// <summary>
        /// Gets the timeout for retrying failed VDDK api operations.
        /// </summary>
        public TimeSpan RetryVddkApiTimeout
        {
            // Mirrors RetryFailedOperationTimeout using the VDDK-specific minutes.
            get { return TimeSpan.FromMinutes(this.RetryVddkApiTimeoutMinutes); }
        }
    }
}
