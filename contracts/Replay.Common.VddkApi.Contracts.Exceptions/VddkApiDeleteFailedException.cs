using System;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// A disk could not be deleted; the library's VddkApiException is the innermost exception.
    /// </summary>
    [Serializable]
    public class VddkApiDeleteFailedException : VddkApiOperationFailedException
    {
        public VddkApiDeleteFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
