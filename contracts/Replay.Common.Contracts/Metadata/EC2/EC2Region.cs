namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// The EC2 regions the product tells apart.
    /// </summary>
    public enum EC2Region
    {
        Unknown,
        USEast1,
        USWest1,
        EUWest1,
        APSoutheast1,
        APNortheast1,
        USGovWest1
    }
}
