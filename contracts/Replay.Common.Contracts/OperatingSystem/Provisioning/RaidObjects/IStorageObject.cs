namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// An object of a RAID controller's storage: the controller, an enclosure, a pool, a volume or
    /// a disk.
    /// </summary>
    public interface IStorageObject
    {
        string Id { get; }

        string Name { get; }
    }
}
