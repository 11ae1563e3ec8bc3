using System;

namespace Replay.Common.Contracts.Resilience
{
    /// <summary>
    /// The disk library's process is in a corrupted state (an access violation) and must be
    /// restarted.
    /// </summary>
    [Serializable]
    public class VddkApiProcessCorruptedStateException : Exception
    {
        public VddkApiProcessCorruptedStateException(string message)
            : base(message)
        {
        }
    }
}
