using System;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// A disk library call failed with a VixError code (see NativeTypes.VixError).
    /// </summary>
    [Serializable]
    public class VddkApiException : Exception
    {
        public VddkApiException(string message, ulong error)
            : base(message)
        {
            Error = error;
        }

        public ulong Error { get; }
    }
}
