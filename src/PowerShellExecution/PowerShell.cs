/*
 * Runs PowerShell commands and scripts in short-lived runspaces and returns their output as a
 * property dictionary, a single string or a typed sequence. Each public method creates a runspace,
 * opens it, builds a pipeline or PowerShell instance from a command name or script and a parameter
 * dictionary, invokes it, and closes the runspace in a finally block before the result is
 * returned. Script runs go through RunPowerShellScriptInternal, which appends the shared
 * Out-String command and turns pipeline errors into an AggregateException. Exchange cmdlet runs go
 * through RunSingleCmdletForExchangeInternal, which first looks for a snap-in that loads. Several
 * methods keep their runspace in the thread-static _runspace field, so runs on different threads
 * each use their own slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using Replay.Localization.Base.Contracts;
using SnapInException = System.Management.Automation.Runspaces.PSSnapInException;
using Replay.Common.Contracts.PowerShellExecution;

namespace Replay.Common.Implementation.PowerShellExecution
{
    public static class PowerShell
    {
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1810:InitializeReferenceTypeStaticFieldsInline",
            Justification = "Impossible")]
        static PowerShell()
        {
            // Out-String turns the pipeline's objects into formatted text, and the Width parameter
            // set from ScriptOutputWidth (2048) sets how many characters each line of that text
            // may hold.
            OutStringCommand = new Command("Out-String");
            OutStringCommand.Parameters.Add("Width", ScriptOutputWidth);
        }

        /// <summary>
        /// Runs one cmdlet in a snap-in runspace and copies the requested properties of the
        /// returned objects into a name-to-value dictionary. A null propertiesToGet gives an empty
        /// dictionary, and a requested name that no object has is simply absent. Errors written by
        /// the cmdlet come back as InvalidOperationException from the internal run.
        /// </summary>
        [SuppressMessage(
             "Microsoft.Design",
             "CA1031:DoNotCatchGeneralExceptionTypes",
             Justification = "Test")]
        public static Dictionary<string, object> RunSingleCmdletForExchange(
            string cmdletName,
            Dictionary<string, object> parameters,
            IEnumerable<string> propertiesToGet)
        {
            var resultCollection = new Dictionary<string, object>();

            var output = RunSingleCmdletForExchangeInternal(cmdletName, parameters);

            // When several objects are returned, a property name seen twice keeps the value of
            // the last object that has it.
            foreach (var property in output.SelectMany(psobject => psobject.Properties))
            {
                // Reading Value runs the property's getter, which can throw GetValueException.
                // That exception object is then stored as the property's value, so the caller can
                // see which requested property failed and still gets the rest of the result.
                try
                {
                    if (propertiesToGet != null && propertiesToGet.Contains(property.Name))
                    {
                        resultCollection[property.Name] = property.Value;
                    }
                }
                catch (GetValueException getValueException)
                {
                    resultCollection[property.Name] = getValueException;
                }
            }

            return resultCollection;
        }

        /// <summary>
        /// Turns the output of RunPowerShellScriptInternal into one string, with
        /// Environment.NewLine after each item. Pipeline errors are not returned here; they arrive
        /// as the AggregateException thrown by the internal run.
        /// </summary>
        public static string RunPowerShellScript(
            string script,
            Dictionary<string, object> parameters,
            bool isRunInRemoteRunspace,
            CancellationToken cancellationToken)
        {
            string result = null;

            var errorRecords = RunPowerShellScriptInternal(script, parameters, isRunInRemoteRunspace, cancellationToken);

            if (errorRecords != null)
            {
                // The seed is null and null concatenates as empty, so items "a" and "b" give "a" +
                // NewLine + "b" + NewLine, while empty output leaves the result null.
                result = errorRecords.Aggregate(result, (current, item) => current + (item + Environment.NewLine));
            }

            return result;
        }

        /// <summary>
        /// Invokes a single command by name, in a runspace configured with snapInName when one is
        /// given, and returns the results converted by Invoke&lt;T&gt;.
        /// </summary>
        public static IEnumerable<T> RunPowerShellScriptWithResult<T>(
            string command, Dictionary<string, object> parameters, string snapInName = null)
        {
            RunspaceConfiguration snapInRunspaceConfiguration = null;

            if (snapInName != null)
            {
                snapInRunspaceConfiguration = RunspaceConfiguration.Create();
                SnapInException snapInException;
                snapInRunspaceConfiguration.AddPSSnapIn(snapInName, out snapInException);
            }

            // The new runspace is stored in the thread-static field, and the using block below
            // disposes it once the call ends.
            _runspace = snapInRunspaceConfiguration == null
                ? RunspaceFactory.CreateRunspace()
                : RunspaceFactory.CreateRunspace(snapInRunspaceConfiguration);

            using (_runspace)
            {
                _runspace.Open();

                try
                {
                    using (var scriptWithSnapInPowerShellEngine = System.Management.Automation.PowerShell.Create())
                    {
                        scriptWithSnapInPowerShellEngine.Runspace = _runspace;
                        scriptWithSnapInPowerShellEngine.AddCommand(command);

                        if (parameters != null)
                        {
                            foreach (var parameter in parameters)
                            {
                                scriptWithSnapInPowerShellEngine.AddParameter(parameter.Key, parameter.Value);
                            }
                        }

                        // Invoke<T> runs synchronously and returns a filled collection, so the
                        // results stay usable after the finally block closes the runspace.
                        var scriptResult = scriptWithSnapInPowerShellEngine.Invoke<T>();

                        return scriptResult;
                    }
                }
                finally
                {
                    // Close runs before the using block disposes the runspace, whether Invoke
                    // returned or threw.
                    _runspace.Close();
                }
            }
        }

        /// <summary>
        /// Runs one command in a runspace built from the default initial session state and converts
        /// each output object to T. Unlike RunPowerShellScriptWithResult, it uses
        /// InitialSessionState and a Pipeline, and it can import a module by name.
        /// </summary>
        public static IEnumerable<T> RunPowerShellCommandWithResult<T>(
            string command, Dictionary<string, object> parameters, string moduleName)
        {
            var defaultState = InitialSessionState.CreateDefault();

            if (!String.IsNullOrEmpty(moduleName))
            {
                // ImportPSModule only records the module in the session state; the module is
                // loaded when the runspace opens below.
                defaultState.ImportPSModule(new[] {moduleName});
            }

            using (var runspace = RunspaceFactory.CreateRunspace(defaultState))
            {
                runspace.Open();

                using (var pipeline = runspace.CreatePipeline())
                {
                    var commandObject = new Command(command);

                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            commandObject.Parameters.Add(parameter.Key, parameter.Value);
                        }
                    }

                    pipeline.Commands.Add(commandObject);

                    var output = pipeline.Invoke();

                    // Select is lazy, but the underlying output was already gathered by Invoke;
                    // wrappers are unwrapped unless T accepts them, and base objects not of type T
                    // throw InvalidCastException while enumerating.
                    return output.Select(o => o == null || o is T ? (T)(object)o : (T)o.BaseObject);
                }
            }
        }

        /// <summary>
        /// Runs script text either in a WSMan runspace or in a local out-of-process runspace, and a
        /// cancellation of the token stops the pipeline. The parameters are added to the first
        /// command of the pipeline, which holds the script itself, so parameters must not be null.
        /// </summary>
        private static IEnumerable<PSObject> RunPowerShellScriptInternal(
            string script,
            Dictionary<string, object> parameters,
            bool isRunInRemoteRunspace,
            CancellationToken cancellationToken)
        {
            // A WSManConnectionInfo built with no arguments targets localhost with default WSMan
            // settings, and CreateOutOfProcessRunspace starts a separate PowerShell process.
            _runspace = isRunInRemoteRunspace
                ? RunspaceFactory.CreateRunspace(new WSManConnectionInfo())
                : RunspaceFactory.CreateOutOfProcessRunspace(null);

            using (_runspace)
            {
                _runspace.Open();

                try
                {
                    using (var pipeline = _runspace.CreatePipeline(script))
                    {
                        foreach (var parameter in parameters)
                        {
                            pipeline.Commands[0].Parameters.Add(parameter.Key, parameter.Value);
                        }

                        // Out-String without -Stream gathers all script output into one formatted
                        // string, which RunPowerShellScript then concatenates.
                        pipeline.Commands.Add(OutStringCommand);

                        // Registering Stop lets a cancellation from another thread halt the
                        // blocking Invoke. Disposing the registration after Invoke means a later
                        // cancellation no longer reaches this pipeline.
                        using (cancellationToken.Register(() => pipeline.Stop()))
                        {
                            var output = pipeline.Invoke();

                            // Any error record fails the whole run, even when output was also
                            // produced.
                            if (pipeline.Error.Count > 0)
                            {
                                var errors = pipeline.Error.ReadToEnd();

                                if (errors != null)
                                {
                                    // Error objects that are not ErrorRecord are dropped. Each
                                    // remaining record becomes an InvalidOperationException whose
                                    // message holds the error text, its category and its fully
                                    // qualified id, and whose inner exception is the record's
                                    // exception. The AggregateException constructor enumerates
                                    // this lazy query.
                                    var exceptions = errors
                                        .Select(x => ((PSObject)x).BaseObject)
                                        .OfType<ErrorRecord>()
                                        .Select(
                                            error =>
                                                new
                                                {
                                                    error,
                                                    message =
                                                String.Format(
                                                    CultureInfo.InvariantCulture,
                                                    "Error message: {0}{1}CategoryInfo: {2}{1}FullyQualifiedErrorId: {3}{1}",
                                                    error.Exception.Message,
                                                    Environment.NewLine,
                                                    error.CategoryInfo,
                                                    error.FullyQualifiedErrorId)
                                                })
                                        .Select(
                                            a =>
                                                new InvalidOperationException(a.message, a.error.Exception));

                                    throw new AggregateException(exceptions);
                                }

                                throw new AggregateException(
                                    SafeFormatter.Format(
                                        PowerShellExecutionLocalization.Culture,
                                        PowerShellExecutionLocalization.ErrorOccurredDuringScriptExecution,
                                        pipeline.Error.Count));
                            }

                            return output;
                        }
                    }
                }
                finally
                {
                    _runspace.Close();
                }
            }
        }

        /// <summary>
        /// Runs a pipeline that holds only cmdletName with the given parameters, which must not be
        /// null. If any error was written, only the first error record is read, and the output of
        /// that run is discarded.
        /// </summary>
        private static IEnumerable<PSObject> RunSingleCmdletForExchangeInternal(
            string cmdletName, 
            Dictionary<string, object> parameters)
        {
            // CreateExchangeRunspace throws NotSupportedException before anything is opened when
            // none of the snap-ins loads.
            using (_runspace = CreateExchangeRunspace())
            {
                _runspace.Open();

                try
                {
                    using (var pipeline = _runspace.CreatePipeline())
                    {
                        var command = new Command(cmdletName);

                        foreach (var parameter in parameters)
                        {
                            command.Parameters.Add(parameter.Key, parameter.Value);
                        }

                        pipeline.Commands.Add(command);
                        var output = pipeline.Invoke();

                        if (pipeline.Error.Count != 0)
                        {
                            var psObject = (PSObject)pipeline.Error.Read();

                            // The error record is read through its PowerShell "Exception"
                            // property, and that exception becomes the inner exception of the
                            // InvalidOperationException thrown below.
                            var exception = (Exception)psObject.Properties["Exception"].Value;

                            throw new InvalidOperationException(exception.Message, exception);
                        }

                        return output;
                    }
                }
                finally
                {
                    _runspace.Close();
                }
            }
        }

        /// <summary>
        /// Tries the snap-in names in the order Exchange2007AssemblyName, Exchange2010AssemblyName,
        /// Exchange2013AssemblyName and returns the first runspace created. The runspace is not
        /// opened yet.
        /// </summary>
        [SuppressMessage(
             "Microsoft.Naming",
             "CA2204:LiteralsShouldBeSpelledCorrectly",
             Justification = "That is correct")]
        private static Runspace CreateExchangeRunspace()
        {
            Runspace runspace;
            
            if (TryCreateExchangeRunspace(out runspace, Exchange2007AssemblyName))
            {
                return runspace;
            }

            if (TryCreateExchangeRunspace(out runspace, Exchange2010AssemblyName))
            {
                return runspace;
            }

            if (TryCreateExchangeRunspace(out runspace, Exchange2013AssemblyName))
            {
                return runspace;
            }

            throw new NotSupportedException(
                PowerShellExecutionLocalization.CanLoadMicrosoftExchangeSnapInToPowershellSession);
        }

        /// <summary>
        /// Returns false with a null runspace when any step throws, for example when AddPSSnapIn
        /// finds no registered snap-in of that name. This lets the caller move on to the next name.
        /// </summary>
        [SuppressMessage(
             "Microsoft.Design",
             "CA1031:DoNotCatchGeneralExceptionTypes",
             Justification = "That is correct")]
        private static bool TryCreateExchangeRunspace(out Runspace runspace, string assemblyName)
        {
            try
            {
                var runspaceConfiguration = RunspaceConfiguration.Create();

                SnapInException snapInException;
                runspaceConfiguration.AddPSSnapIn(assemblyName, out snapInException);

                runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);

                return true;
            }
            catch (Exception)
            {
                runspace = null;

                return false;
            }
        }

        private const string Exchange2010AssemblyName = "Microsoft.Exchange.Management.PowerShell.E2010";
        private const string Exchange2007AssemblyName = "Microsoft.Exchange.Management.PowerShell.Admin";
        private const string Exchange2013AssemblyName = "Microsoft.Exchange.Management.PowerShell.E2013";

        /// <summary>
        /// Line width in characters, passed to Out-String as its Width parameter.
        /// </summary>
        private const int ScriptOutputWidth = 2048;

        private static readonly Command OutStringCommand;

        /// <summary>
        /// Holds the runspace of the run in progress on this thread. Each run overwrites it and
        /// disposes it at the end, so between calls it is null or refers to a disposed runspace.
        /// </summary>
        [ThreadStatic]
        private static Runspace _runspace;
    }
}
