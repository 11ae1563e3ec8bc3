/*
 * Runs the perccli64 executable at a fixed path with caller-supplied arguments, hiding its window.
 * It collects the tool's standard output through a StatusWriterString and returns it as one string
 * after the process has exited.
 */
using System;
using System.Diagnostics;
using System.Text;

using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Implementation.Utilities.ProcessRunner;
using Replay.Common.Implementation.Utilities.StatusWriter;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning
{
    /// <summary>
    /// This class contains helper methord to invoke perccli.exe
    /// </summary>

    internal static class PercCliHelper
    {
        /// <summary>
        /// An absolute path, so the executable is not searched for on PATH.
        /// </summary>
        private const string PercCliProcessName = @"C:\Torritix_OEM\BMR\perccli64.exe";
        /// <summary>
        /// One factory instance is shared by every call.
        /// </summary>
        private static readonly IProcessRunnerFactory ProcessRunnerFactory = new ProcessRunnerFactory();

        /// <summary>
        /// Run PercCli
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static string RunPercCliProcess(string arguments)
        {
            // UseShellExecute must be false for .NET to allow RedirectStandardOutput.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                Arguments = arguments,
                CreateNoWindow = true,
                FileName = PercCliProcessName,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            StringBuilder outputBuilder = new StringBuilder();
            StringBuilder errorBuilder = new StringBuilder();

            using (StatusWriterString writer = new StatusWriterString(outputBuilder, errorBuilder))
            {
                using (var percprocess = ProcessRunnerFactory.Create(startInfo, writer, exceptionOnErrorOutput: false))
                {
                    percprocess.Start();
                    // Waiting for exit before reading the builder ensures the returned text holds
                    // the tool's complete output.
                    percprocess.Wait();
                    return outputBuilder.ToString();
                }
            }
        }
    }
}
