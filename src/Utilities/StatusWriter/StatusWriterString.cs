namespace Replay.Common.Implementation.Utilities.StatusWriter
{
    using System;
    using System.Text;

    using Replay.Common.Contracts.Utilities.StatusWriter;

    /// <summary>
    /// Appends status lines to one string builder and error lines to another.
    /// </summary>
    public sealed class StatusWriterString : IStatusWriter, IDisposable
    {
        private readonly StringBuilder _output;
        private readonly StringBuilder _error;

        public StatusWriterString(StringBuilder output, StringBuilder error)
        {
            _output = output;
            _error = error;
        }

        public void WriteStatus(string status)
        {
            lock (_output)
            {
                _output.AppendLine(status);
            }
        }

        public void WriteErrorStatus(string status)
        {
            lock (_error)
            {
                _error.AppendLine(status);
            }
        }

        /// <summary>
        /// The builders belong to the caller; nothing is released.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
