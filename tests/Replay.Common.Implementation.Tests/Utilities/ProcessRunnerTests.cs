/*
 * Runs short shell scripts through the process runner and checks that stdout and stderr lines
 * reach a string-backed status writer, and how failures surface from Wait. Both builders are
 * fields, so within one test every run appends to the same output and error text.
 */
using System;
using System.Diagnostics;
using System.Text;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Implementation.Utilities.ProcessRunner;
using Replay.Common.Implementation.Utilities.StatusWriter;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class ProcessRunnerTests
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly StringBuilder _error = new StringBuilder();

        /// <summary>
        /// The script is wrapped in /bin/sh -c and started here, so callers only wait and dispose.
        /// </summary>
        private IProcessRunner Run(string script, bool exceptionOnErrorOutput)
        {
            IProcessRunnerFactory factory = new ProcessRunnerFactory();
            var runner = factory.Create(new ProcessStartInfo("/bin/sh", "-c \"" + script + "\""),
                new StatusWriterString(_output, _error), exceptionOnErrorOutput);
            runner.Start();
            return runner;
        }

        [Fact]
        public void StreamsOutputAndErrorLinesToTheStatusWriter()
        {
            using (var runner = Run("echo out; echo err >&2; echo done", false))
            {
                runner.Wait();
                Assert.Equal(0, runner.ExitCode);
            }

            // Each line arrives with Environment.NewLine appended, and stderr lines are kept apart
            // from stdout.
            Assert.Equal("out" + Environment.NewLine + "done" + Environment.NewLine, _output.ToString());
            Assert.Equal("err" + Environment.NewLine, _error.ToString());
        }

        [Fact]
        public void FailuresMakeWaitThrow()
        {
            using (var runner = Run("echo why >&2; exit 3", false))
            {
                // A nonzero exit makes Wait throw, yet ExitCode still reads 3 and the message
                // includes it.
                var error = Assert.Throws<InvalidOperationException>(() => runner.Wait());
                Assert.Equal(3, runner.ExitCode);
                Assert.Contains("3", error.Message);
            }

            // With the error-output flag set, a stderr line makes Wait throw even though the
            // script exits with 0, while output only on stdout passes.
            using (var runner = Run("echo warning >&2", true))
                Assert.Throws<InvalidOperationException>(() => runner.Wait());
            using (var runner = Run("echo fine", true))
                runner.Wait();
            Assert.Equal("why" + Environment.NewLine + "warning" + Environment.NewLine, _error.ToString());
        }
    }
}
