namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The model of the appliance this machine is; the host sets it. The enclosure sizes and the
    /// backup switch are not known here, so they start at zero / off.
    /// </summary>
    public static class ApplianceModelConfiguration
    {
        static ApplianceModelConfiguration()
        {
            ServerModelName = "Unknown";
        }

        /// <summary>
        /// The model name, e.g. "DL4300"; the log collection names its folder and zip after it.
        /// </summary>
        public static string ServerModelName { get; set; }

        /// <summary>
        /// Drive slots of the controller's internal enclosure.
        /// </summary>
        public static int InternalEnclosureDisksCount { get; set; }

        /// <summary>
        /// Drive slots of an expansion enclosure.
        /// </summary>
        public static int ExternalEnclosureDisksCount { get; set; }

        /// <summary>
        /// Whether the appliance's own backup (Windows Server Backup) is on.
        /// </summary>
        public static bool IsBmrEnabled { get; set; }
    }
}
