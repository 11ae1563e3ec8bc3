/*
 * Declares a serializable exception type that adds no state of its own; each constructor passes
 * its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.Sql
{
	[Serializable]
	public class CannotConnectSqlSpecifiedProtocolException : Exception
	{
		public CannotConnectSqlSpecifiedProtocolException(string message) : base(message) { }

		public CannotConnectSqlSpecifiedProtocolException(string message, Exception exception) : base(message, exception) { }

		public CannotConnectSqlSpecifiedProtocolException() { }

		/// <summary>
		/// Serialization formatters call this constructor to rebuild the exception from the stored
		/// state.
		/// </summary>
		protected CannotConnectSqlSpecifiedProtocolException(
			SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
