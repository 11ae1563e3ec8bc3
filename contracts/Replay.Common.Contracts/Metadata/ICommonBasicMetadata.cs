using System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The least an agent tells of itself: its build, its host and its id.
    /// </summary>
    public interface ICommonBasicMetadata
    {
        Version Version { get; set; }

        string HostName { get; set; }

        Guid Id { get; set; }
    }
}
