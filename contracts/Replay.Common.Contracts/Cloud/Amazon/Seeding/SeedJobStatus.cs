namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// The job progress codes of AWS Import/Export, by their names.
    /// </summary>
    public enum SeedJobStatus
    {
        Unknown,
        Pending,
        InProgress,
        Complete,
        SuccessWithErrors,
        Canceled,
        Expired,
        DeviceError,
        InvalidSignature,
        MissingDevice,
        MissingSignature,
        UnsupportedDeviceType,
        UnsupportedFileFormat,
        UnsupportedPowerSupply
    }
}
