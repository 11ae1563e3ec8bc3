using System;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// The VMware proxy process could not be started or did not answer.
    /// </summary>
    [Serializable]
    public class VddkApiProxyFailedException : Exception
    {
        public VddkApiProxyFailedException(string message)
            : base(message)
        {
        }

        public VddkApiProxyFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
