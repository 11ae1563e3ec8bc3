using System;

namespace Replay.Common.Client
{
    /// <summary>
    /// How long a client waits to connect and for each read or write of a call.
    /// </summary>
    public class TimeoutSettings
    {
        public TimeSpan ConnectionTimeout { get; set; }

        public TimeSpan ReadWriteTimeout { get; set; }
    }
}
