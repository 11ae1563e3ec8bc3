using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// A connection of the disk library; disposing disconnects.
    /// </summary>
    public interface IVddkConnection : IDisposable
    {
        /// <summary>Whether the connection names no server, so its paths are local files.</summary>
        bool IsLocal { get; }

        /// <summary>The library the connection was made with.</summary>
        IVddkApi VddkApi { get; }
    }
}
