using System;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A call to the Windows storage management API failed or found nothing.
    /// </summary>
    public class MsftException : Exception
    {
        public MsftException(string message)
            : base(message)
        {
        }
    }
}
