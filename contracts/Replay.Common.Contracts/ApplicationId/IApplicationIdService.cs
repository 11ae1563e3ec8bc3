using System;

namespace Replay.Common.Contracts.ApplicationId
{
    /// <summary>
    /// The identity of this Core installation.
    /// </summary>
    public interface IApplicationIdService
    {
        Guid CoreId { get; }
    }
}
