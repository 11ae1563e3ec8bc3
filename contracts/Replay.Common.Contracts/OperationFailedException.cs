using System;

namespace Replay.Common.Contracts
{
    /// <summary>
    /// An operation on another machine or service could not be carried out.
    /// </summary>
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }
    }
}
