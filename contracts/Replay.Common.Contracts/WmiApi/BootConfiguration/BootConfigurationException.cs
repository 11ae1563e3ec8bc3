using System;

namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A BCD store could not be opened or created.
    /// </summary>
    public class BootConfigurationException : Exception
    {
        public BootConfigurationException(string message)
            : base(message)
        {
        }
    }
}
