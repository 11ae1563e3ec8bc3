using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle.OracleExceptions
{
    /// <summary>
    /// A connection to an Oracle instance failed or lacks the rights it needs.
    /// </summary>
    [Serializable]
    public class OracleConnectionFailedException : Exception
    {
        public OracleConnectionFailedException()
        {
        }

        public OracleConnectionFailedException(string message)
            : base(message)
        {
        }

        public OracleConnectionFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OracleConnectionFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
