namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Health of a storage object, numbered as CIM_ManagedSystemElement.HealthState numbers it
    /// (the controller's WMI provider reports it so); worse states have higher numbers.
    /// </summary>
    public enum HealthState : ushort
    {
        Unknown = 0,
        Ok = 5,
        Degraded = 10,
        MinorFailure = 15,
        MajorFailure = 20,
        Critical = 25,
        NonRecoverableError = 30
    }
}
