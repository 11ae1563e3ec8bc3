/*
 * Forwards a child process's standard output and error lines to a status writer. Output goes to
 * WriteStatus and error output to WriteErrorStatus. Each event overload takes the line from the
 * event arguments and passes it to its string overload, which does the null checks and the write.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    /// <summary>
    /// <para>
    /// A class that implements the necessary data/error data events to stream a process
    /// output and error output to the status writer.
    /// </para>
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Why not?")]
    public class ProcessRunnerEx : ProcessRunner
    {
        public ProcessRunnerEx(ProcessStartInfo processStartInfo,
            IStatusWriter statusWriter)
            : base(processStartInfo, statusWriter)
        {

        }

        protected override void DataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
            // Passing only e.Data keeps the null checks in one place, the string overload.
            DataReceivedEventHandler(e.Data);
        }

        protected override void DataReceivedEventHandler(string data)
        {
            // Data is null when the process closes its output stream, so that signal is skipped
            // rather than written.
            if (StatusWriter != null && data != null)
            {
                StatusWriter.WriteStatus(data);
            }
        }

        protected override void ErrorDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
            ErrorDataReceivedEventHandler(e.Data);
        }

        protected override void ErrorDataReceivedEventHandler(string data)
        {
            // Has the same guard as standard output: nothing is written without a writer or with a
            // null line.
            if (StatusWriter != null && data != null)
            {
                StatusWriter.WriteErrorStatus(data);
            }
        }
    }
}
