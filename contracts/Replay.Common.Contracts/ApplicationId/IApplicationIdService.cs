using System;

namespace Replay.Common.Contracts.ApplicationId
{
    /// <summary>
    /// The ids the product's installation goes by.
    /// </summary>
    public interface IApplicationIdService
    {
        Guid CoreId { get; }
    }
}
