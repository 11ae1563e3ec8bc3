/*
 * Exception of the network access contracts that carries a message and wraps the exception behind
 * it.
 */
using System;

namespace Replay.Common.Contracts.NetworkAccess
{
    public class MultipleConnectionsException : Exception
    {
        /// <summary>
        /// Being the only constructor, every throw must supply both a message and an inner
        /// exception argument.
        /// </summary>
        public MultipleConnectionsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
