namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// The device location codes of AWS Import/Export, by their names.
    /// </summary>
    public enum DeviceLocationStatus
    {
        Unknown,
        NotReceived,
        AtAWS,
        Returned
    }
}
