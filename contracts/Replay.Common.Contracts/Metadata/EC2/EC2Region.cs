namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// The EC2 regions the product tells apart. The EC2 export target names them by area (USEast,
    /// Europe, ...): the same values.
    /// </summary>
    public enum EC2Region
    {
        Unknown,
        USEast1,
        USWest1,
        EUWest1,
        APSoutheast1,
        APNortheast1,
        USGovWest1,
        USEast = USEast1,
        USWest = USWest1,
        Europe = EUWest1,
        AsiaPacific = APSoutheast1,
        AsiaPacificTokyo = APNortheast1,
        USGovCloud = USGovWest1
    }
}
