using System;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// A VDDK library call failed; the target disks it wrote may be left half written.
    /// </summary>
    [Serializable]
    public class VddkApiOperationFailedException : Exception
    {
        public VddkApiOperationFailedException()
        {
        }

        public VddkApiOperationFailedException(string message)
            : base(message)
        {
        }

        public VddkApiOperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
