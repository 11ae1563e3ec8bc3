using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// An open virtual disk; disposing closes it.
    /// </summary>
    public interface IVddkDiskHandle : IDisposable
    {
    }
}
