using System;

namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// The appliance's cached storage metadata could not answer a request.
    /// </summary>
    public class ApplianceMetadataException : Exception
    {
        public ApplianceMetadataException(string message)
            : base(message)
        {
        }
    }
}
