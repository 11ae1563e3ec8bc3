using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.OperatingSystem
{
	/// <summary>
	/// Exception class that indicates netsh command failures
	/// </summary>
	/// <seealso cref="NetshException" />
	[Serializable]
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Netsh", Justification = "It's ok here!")]
	public class NetshCommandFailedException : NetshException
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshCommandFailedException"/> class.
		/// </summary>
        public NetshCommandFailedException() : base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshCommandFailedException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public NetshCommandFailedException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshCommandFailedException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public NetshCommandFailedException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetshCommandFailedException"/> class.
		/// </summary>
		/// <param name="info">The information.</param>
		/// <param name="context">The context.</param>
		protected NetshCommandFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		#endregion

	}
}
