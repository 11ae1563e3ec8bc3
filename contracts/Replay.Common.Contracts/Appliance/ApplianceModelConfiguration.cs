namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The model of the appliance this machine is; the host sets it.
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
    }
}
