/*
 * Runs PowerShell calls inside a separate application domain named PowerShellSandbox, which is
 * created once when the class is first used. Each call creates a PowerShellWrapper in that domain
 * with CreateInstanceAndUnwrap. Because the wrapper derives from MarshalByRefObject, the caller
 * gets a proxy, so the instance methods run in the sandbox domain. Their arguments and results
 * cross the domain boundary and must be serializable. Failures are logged as warnings and rethrown
 * unchanged. The wrapper's static methods run in whichever domain calls them and call PowerShell
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Logging;

namespace Replay.Common.Implementation.PowerShellExecution
{
    public static class PowerShellSandbox
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Created during type initialization and shared by every call made through this class.
        /// </summary>
        private static readonly AppDomain Domain = AppDomain.CreateDomain("PowerShellSandbox");
        
        public static Dictionary<string, object> RunSingleCmdletForExchange(
            string cmdletName,
            Dictionary<string, object> parameters,
            IEnumerable<string> propertiesToGet)
        {
            return
                WithWrapperDo(
                    wrapper =>
                    wrapper.RunSingleCmdletForExchange(cmdletName, parameters, propertiesToGet));
        }

        public static string RunPowerShellScript(
            string script,
            Dictionary<string, object> parameters)
        {
            return
                WithWrapperDo(
                    wrapper =>
                    wrapper.RunPowerShellScript(script, parameters));
        }

        /// <summary>
        /// Static fields are per application domain, so PowerShell's static state, including its
        /// thread-static runspace, lives in the sandbox domain and not in the caller's.
        /// </summary>
        private static PowerShellWrapper GetWrapper()
        {
            return (PowerShellWrapper)Domain.CreateInstanceAndUnwrap(
                typeof(PowerShellWrapper).Assembly.FullName,
                typeof(PowerShellWrapper).FullName);
        }

        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "PowerShell",
            Justification = "it is correct")]
        private static T WithWrapperDo<T>(
            Func<PowerShellWrapper, T> action)
        {
            try
            {
                var wrapper = GetWrapper();
                return action.Invoke(wrapper);
            }
            catch (Exception ex)
            {
                _logger.WarnException(
                    ex,
                    "Error occurred during cross-domain interaction with PowerShell sandbox");

                throw;
            }
        }
    }

    /// <summary>
    /// Instance calls go through the cross-domain proxy. Static methods cannot be reached through a
    /// proxy, so they run in the caller's own domain.
    /// </summary>
    public class PowerShellWrapper : MarshalByRefObject
    {
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic",
            Justification = "It can't be static because it loses meaning")]

        public Dictionary<string, object> RunSingleCmdletForExchange(
            string cmdletName, 
            Dictionary<string, object> parameters,
            IEnumerable<string> propertiesToGet)
        {
            return PowerShell.RunSingleCmdletForExchange(cmdletName, parameters, propertiesToGet);
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic",
            Justification = "It can't be static because it loses meaning")]
        public string RunPowerShellScript(            
            string script,
            Dictionary<string, object> parameters)
        {
            // Runs locally out of process, because isRunInRemoteRunspace is false, with a default
            // token that can never be cancelled.
            return PowerShell.RunPowerShellScript(
                script,
                parameters, 
                false, 
                new System.Threading.CancellationToken());
        }

        public static IEnumerable<T> RunPowerShellScriptWithCollectionResult<T>(
            string command,
            Dictionary<string, object> parameters,
            string runspaceName)
        {
            return PowerShell.RunPowerShellScriptWithResult<T>(command, parameters, runspaceName);
        }

        public static T RunPowerShellScriptWithSingleResult<T>(
            string command,
            Dictionary<string, object> parameters,
            string runspaceName)
        {
            // FirstOrDefault gives default(T) when the command returns nothing, for example null
            // for a string or 0 for an int.
            return PowerShell.RunPowerShellScriptWithResult<T>(command, parameters, runspaceName).FirstOrDefault();
        }

        public static T RunPowerShellCommandWithSingleResult<T>(
            string command,
            Dictionary<string, object> parameters,
            string moduleName)
        {
            // The conversion in RunPowerShellCommandWithResult is lazy, so only the first output
            // object is converted, and only that one can throw InvalidCastException.
            return PowerShell.RunPowerShellCommandWithResult<T>(command, parameters, moduleName).FirstOrDefault();
        }

        public static IEnumerable<T> RunPowerShellCommandWithCollectionResult<T>(
            string command,
            Dictionary<string, object> parameters,
            string moduleName)
        {
            // The returned sequence converts lazily, so cast errors appear while the caller
            // enumerates it, not when this method returns.
            return PowerShell.RunPowerShellCommandWithResult<T>(command, parameters, moduleName);
        }

        public static void RunPowerShellScriptWithoutResult(
            string command,
            Dictionary<string, object> parameters,
            string runspaceName)
        {
            // Runs the command only for its effects; the returned collection of objects is
            // dropped.
            PowerShell.RunPowerShellScriptWithResult<object>(command, parameters, runspaceName);
        }
    }
}
