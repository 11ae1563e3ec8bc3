using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.OperatingSystem
{
	/// <summary>
	/// Exception class that indicates netsh failures
	/// </summary>
	/// <seealso cref="Exception" />
	[Serializable]
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Netsh", Justification = "It's ok here!")]
	public class NetshException : Exception
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshException"/> class.
		/// </summary>
        public NetshException() : base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public NetshException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public NetshException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshException"/> class.
		/// </summary>
		/// <param name="info">The information.</param>
		/// <param name="context">The context.</param>
		protected NetshException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		#endregion

	}
}
