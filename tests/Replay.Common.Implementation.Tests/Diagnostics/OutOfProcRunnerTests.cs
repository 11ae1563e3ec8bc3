/*
 * Tests OutOfProcRunner, which starts a new process that calls a public static method with string
 * arguments. OutOfProcTarget provides one method that leaves a visible effect and one that takes a
 * non-string parameter. The first test reads back the file the child process wrote.
 */
using System;
using System.IO;
using Replay.Common.Implementation.Diagnostics;
using Xunit;

namespace Replay.Common.Implementation.Tests.Diagnostics
{
    public static class OutOfProcTarget
    {
        public static void WriteText(string path, string text) => File.WriteAllText(path, text);

        public static void TakesNumber(int number)
        {
        }
    }

    public class OutOfProcRunnerTests
    {
        [Fact]
        public void CallsAStaticMethodInANewProcess()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // Quotes, a tab, a backslash and a newline check that the argument reaches the child
            // exactly as given.
            string text = "say \"hi\"\t\\ there\n";
            try
            {
                using (var process = new OutOfProcRunner().CallMethodOutOfProcess(typeof(OutOfProcTarget), "WriteText", new[] { path, text }))
                {
                    // The child gets up to 120000 ms (two minutes) to exit, and it must exit with
                    // code 0.
                    Assert.True(process.WaitForExit(120000));
                    Assert.Equal(0, process.ExitCode);
                }

                Assert.Equal(text, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
                // The runner leaves a working directory named after the target type under the temp
                // path, and this removes it.
                Directory.Delete(Path.Combine(Path.GetTempPath(), "OutOfProcRunner." + typeof(OutOfProcTarget).FullName), true);
            }
        }

        [Fact]
        public void RefusesMethodsItCannotCall()
        {
            var runner = new OutOfProcRunner();
            // The three refusals each cover one check: the method name, the argument count and the
            // parameter types.
            Assert.Equal("The type has no public static method by that name.",
                Assert.Throws<ArgumentException>(() => runner.CallMethodOutOfProcess(typeof(OutOfProcTarget), "Missing", null)).Message);
            Assert.Equal("The number of arguments does not match the number of parameters of the method.",
                Assert.Throws<ArgumentException>(() => runner.CallMethodOutOfProcess(typeof(OutOfProcTarget), "WriteText", new[] { "a" })).Message);
            Assert.Equal("Not all of the method parameters are of type string.",
                Assert.Throws<ArgumentException>(() => runner.CallMethodOutOfProcess(typeof(OutOfProcTarget), "TakesNumber", new[] { "1" })).Message);
        }
    }
}
