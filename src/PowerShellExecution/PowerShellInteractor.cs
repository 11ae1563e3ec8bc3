/*
 * Passes PowerShell work on to PowerShellSandbox and PowerShell, substituting an empty dictionary
 * when parameters is null, and logs each run. Script runs load the whole file first, log the
 * script output at Info level and rethrow any execution failure as PowerShellExecutionException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Logging;

namespace Replay.Common.Implementation.PowerShellExecution
{
    /// <summary>
    ///     Runs PowerShell cmdlets and PowerShell scripts.
    /// </summary>
    public class PowerShellInteractor : IPowerShellInteractor
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Naming", "CA2204:LiteralsShouldBeSpelledCorrectly",
            Justification = "That is correct")]
        public Dictionary<string, object> RunSingleCmdletForExchange(string cmdlet, Dictionary<string, object> parameters, IEnumerable<string> propertiesToGet = null)
        {
            _logger.Trace("Running PowerShell cmdlet for Exchange: {0} ", cmdlet);
            if (parameters == null)
            {
                _logger.Trace("There are no parameters for this cmdlet");
                // Callers may pass null, but the sandbox always receives a dictionary, which is
                // empty when there are no parameters.
                parameters = new Dictionary<string, object>();
            }

            return PowerShellSandbox.RunSingleCmdletForExchange(cmdlet, parameters, propertiesToGet);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "PowerShell", Justification = "That is correct")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch all types of exceptions")]
        public void RunPowerShellScriptFromFile(string filePath, Dictionary<string, object> parameters, bool isRunInRemoteRunspace, CancellationToken cancellationToken)
        {
            _logger.Trace("Running PowerShell script from file: {0} ", filePath);
            if (parameters == null)
            {
                _logger.Trace("There are no parameters for this cmdlet");
                parameters = new Dictionary<string, object>();
            }

            // The file is read outside the try block, so a missing or unreadable file throws its
            // IO exception directly instead of a PowerShellExecutionException.
            string script = File.ReadAllText(filePath);

            _logger.Trace("Script from file {0} was loaded successfully", filePath);

            try
            {
                // isRunInRemoteRunspace and the token are forwarded unchanged. The returned text
                // is only logged and is never returned to the caller.
                string result = PowerShell.RunPowerShellScript(script, parameters, isRunInRemoteRunspace, cancellationToken);
                _logger.Info("Script was executed successfully. Results of script from {0}:{1}{2}", filePath, Environment.NewLine, result);
            }
            catch (Exception ex)
            {
                // Only the message is logged here, and the original exception is kept as the inner
                // exception of the one thrown.
                _logger.Error("Script from file {0} was failed with error: {1}", filePath, ex.Message);
                throw new PowerShellExecutionException(ex.Message, ex);
            }
        }
    }
}
