/*
 * Configurable service that runs named PowerShell script files from a configured directory through
 * an IPowerShellInteractor, and tracks whether the first-boot-after-export script still has to
 * run. Each settings property reads the stored "PowerShell" configuration afresh and falls back to
 * a new PowerShellConfiguration when none is stored. RunPowerShellScriptOnExportedVM checks the
 * machine status, runs the script through RunPowerShellScriptFromFile and then records the status
 * as passed. RunPowerShellScriptFromFile builds the file path and hands the run to the interactor
 * on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Utilities;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Common.Implementation.PowerShellExecution
{
    public class PowerShellExecutionService 
        : ConfigurableService<PowerShellConfiguration>, IPowerShellExecutionService
    {
        private const string ServiceConfigurationName = "PowerShell";

        private readonly IPowerShellInteractor _powerShellInteractor;

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public PowerShellExecutionService(
            IPowerShellInteractor powerShellInteractor,
            IConfigurationService configurationService,
            string serviceConfigurationName = ServiceConfigurationName)
            : base(configurationService, serviceConfigurationName, true)
        {
            _powerShellInteractor = powerShellInteractor;
        }

        public string ScriptsDirectory
        {
            get
            {
                return ConfigurationService
                    .ReadSingleSettingOrDefault(
                        ServiceConfigurationName, () => new PowerShellConfiguration()).ScriptsDirectory;
            }
        }

        public MachineStatus MachineStatusInfo
        {
            get
            {
                return 
                    ConfigurationService
                    .ReadSingleSettingOrDefault(ServiceConfigurationName, () => new PowerShellConfiguration()).MachineStatusInfo;
            }
        } 
        
        public bool IsRunInRemoteRunspace
        {
            get
            {
                return
                    ConfigurationService
                    .ReadSingleSettingOrDefault(ServiceConfigurationName, () => new PowerShellConfiguration())
                    .IsRunInRemoteRunspace;
            }
        }

        public void RunPowerShellScriptOnExportedVM(
            ScriptName scriptName,
            Dictionary<string, object> parameters,
            bool ignoreException,
            CancellationToken cancellationToken)
        {
            // Only the status FirstBootAfterExportForVmMachine runs the script. Any other status,
            // including the passed status written below, returns without touching the
            // configuration.
            if (MachineStatusInfo != MachineStatus.FirstBootAfterExportForVmMachine)
            {
                _logger.Debug("Not a VM exported machine, skipping Run-On-Exported-VM-First-Boot script execution");
                return;
            }

            _logger.Debug("Trying to run script on agent");

            try
            {
                RunPowerShellScriptFromFile(scriptName, parameters, cancellationToken);
            }
            catch (Exception exception)
            {
                // Failures are always logged; ignoreException decides whether they are also
                // rethrown, and the finally block runs before the exception leaves.
                _logger.ErrorException(exception, exception.Message);

                if (ignoreException == false)
                {
                    throw;
                }
            }
            finally
            {
                // The status moves to passed even when the script fails, is missing or is
                // cancelled, so it is never retried. The other settings are kept as stored.
                var configuration = ReadConfiguration();
                configuration.MachineStatusInfo = MachineStatus.PassedFirstBootAfterExportForVmMachine;
                WriteConfiguration(configuration);
            }
                
        }

        public void RunPowerShellScriptFromFile(
            ScriptName scriptName,
            Dictionary<string, object> parameters, 
            CancellationToken cancellationToken)
        {
            // The file name comes from scriptName.GetDescription() and is joined to
            // ScriptsDirectory.
            var filePath = Path.Combine(ScriptsDirectory, scriptName.GetDescription());

            // A missing file is only logged, so the caller sees a normal return and
            // RunPowerShellScriptOnExportedVM still marks the first boot as passed.
            if (!File.Exists(filePath))
            {
                _logger.Warn("File {0} doesn't exist. Execution of this script is skipped", filePath);
                return;
            }

            // Wait(cancellationToken) throws OperationCanceledException as soon as the token is
            // cancelled, while the task keeps running until the interactor reacts to the same
            // token. Exceptions from the interactor arrive wrapped in AggregateException.
            Task.Run(
                () => _powerShellInteractor.RunPowerShellScriptFromFile(filePath, parameters, IsRunInRemoteRunspace, cancellationToken))
                .Wait(cancellationToken);
        }

        /// <summary>
        /// Nothing is cached from the configuration, because each property reads the stored
        /// settings directly, so a change needs no action here.
        /// </summary>
        protected override void ApplyConfiguration(
            PowerShellConfiguration oldConfiguration,
            PowerShellConfiguration newConfiguration)
        {
        }
    }
}
