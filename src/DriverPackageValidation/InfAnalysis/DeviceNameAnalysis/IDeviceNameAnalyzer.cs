namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis
{
    /// <summary>
    /// Finds the device name in the sections of an INF file.
    /// </summary>
    public interface IDeviceNameAnalyzer
    {
        /// <summary>
        /// The device name, or an empty string when none is found.
        /// </summary>
        string DefineDeviceName();
    }
}
