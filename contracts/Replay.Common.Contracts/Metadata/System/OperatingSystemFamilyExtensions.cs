namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Classifies <see cref="OperatingSystemFamily"/> values.
    /// </summary>
    public static class OperatingSystemFamilyExtensions
    {
        public static bool IsLinux(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.Linux;
        }

        /// <summary>Windows Vista, Server 2008 or any later Windows family.</summary>
        public static bool IsVistaOrNewer(this OperatingSystemFamily family)
        {
            return family >= OperatingSystemFamily.WindowsVista && !family.IsLinux();
        }
    }
}
