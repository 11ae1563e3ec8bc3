namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// An element read from a BCD object.
    /// </summary>
    public interface IBcdElement
    {
        uint ElementType { get; }

        string ObjectId { get; }

        string Id { get; }
    }
}
