using System;

namespace Replay.Common.Contracts.WindowsServices
{
    /// <summary>
    /// A Windows service could not be configured or brought to the wanted state.
    /// </summary>
    [Serializable]
    public class WindowsServiceException : Exception
    {
        public WindowsServiceException()
        {
        }

        public WindowsServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
