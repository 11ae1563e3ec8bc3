namespace Replay.Common.Implementation.Virtualization.VMWare
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Provides the helper for VMWare controller information.
    /// </summary>
    public interface IVmwareControllerInformationHelper
    {
        /// <summary>
        /// Gets the string value of controller virtual device.
        /// </summary>
        string ControllerVirtualDevice { get; }

        /// <summary>
        /// Gets the maximum controllers count.
        /// </summary>
        int MaxControllersCount { get; }

        /// <summary>
        /// Gets or sets the current controllers count.
        /// </summary>
        int CurrentControllersCount { get; set; }

        /// <summary>
        /// Gets the maximum targets per controller count.
        /// </summary>
        int MaxTargetsPerControllerCount { get; }

        /// <summary>
        /// Gets the disk controller template.
        /// </summary>
        /// <value>
        /// The disk controller template.
        /// </value>
        string DiskControllerTemplate { get; }

        /// <summary>
        /// Gets the disk template.
        /// </summary>
        /// <value>
        /// The disk template.
        /// </value>
        string DiskTemplate { get; }

        /// <summary>
        /// Gets the disk entry regex.
        /// </summary>
        /// <value>
        /// The disk entry regex.
        /// </value>
        Regex DiskEntryRegex { get; }
    }
}
