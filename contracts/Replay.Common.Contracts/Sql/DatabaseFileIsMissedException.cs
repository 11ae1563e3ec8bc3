/*
 * Exception type for a database file found missing, with the usual four constructors; the
 * [Serializable] attribute and the protected SerializationInfo constructor let runtime
 * serialization rebuild it.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [Serializable]
    public class DatabaseFileIsMissedException : Exception
    {
        public DatabaseFileIsMissedException()
        {
        }

        public DatabaseFileIsMissedException(string message) : base(message)
        {
        }

        public DatabaseFileIsMissedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DatabaseFileIsMissedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
