using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.OperatingSystem.Provisioning;
using Replay.Common.Implementation.PowerShellExecution;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using TaskScheduler;

namespace Replay.Common.Implementation.OperatingSystem.WindowsBackupScheduling
{
    /// <summary>
    /// Wraps Windows Task Scheduler service
    /// </summary>
    public class WindowsBackupTaskSchedulerService : IWindowsBackupTaskSchedulerService
    {
        #region Task Execution Parameters

        /// <summary>
        /// Xml Task Template for Daily tasks
        /// </summary>
        private const string DailyTaskXmlTemplate = "<?xml version=\"1.0\" ?>" +
                                                    @" <Task xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
                                                       <RegistrationInfo>
                                                           <Date>2005-10-11T13:21:17-08:00</Date>
                                                           <Author>Examplesoft Ltd.</Author>
                                                           <Version>1.0.0</Version>
                                                           <Description>Starts Windows server backup every day</Description>
                                                        </RegistrationInfo>
                                                       <Triggers>
                                                           <CalendarTrigger>
                                                            <StartBoundary>{0}</StartBoundary>
                                                           <ScheduleByDay>
                                                               <DaysInterval>1</DaysInterval>
                                                           </ScheduleByDay>
                                                         </CalendarTrigger>
                                                       </Triggers>
                                                    <Principals>
		                                                <Principal id=""Author"">
		                                                  <RunLevel>LeastPrivilege</RunLevel>
		                                                  <GroupId>NT AUTHORITY\SYSTEM</GroupId>
		                                                </Principal>
                                                      </Principals>
                                                       <Settings>
                                                           <Enabled>true</Enabled>
                                                           <AllowStartOnDemand>true</AllowStartOnDemand>
                                                           <AllowHardTerminate>true</AllowHardTerminate>
                                                        </Settings>
                                                       <Actions>
                                                            <Exec>
                                                   			<Command>wbadmin.exe</Command>
                                                    		<Arguments>{1}</Arguments>
                                                           </Exec>
                                                      </Actions>
                                                     </Task>";

        /// <summary>
        /// Xml Task Template for Weekly tasks
        /// </summary>
        private const string WeeklyTaskXmlTemplate = "<?xml version=\"1.0\" ?>" +
                                         @"   <Task xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
                                             <RegistrationInfo>
                                                 <Date>2005-10-11T13:21:17-08:00</Date>
                                                 <Author>Examplesoft Ltd.</Author>
                                                 <Version>1.0.0</Version>
                                                 <Description>Starts Windows server backup every week</Description>
                                             </RegistrationInfo>
                                             <Triggers>
                                               <CalendarTrigger>
                                                  <StartBoundary>{1}</StartBoundary>
                                                  <ScheduleByWeek>
                                                   <WeeksInterval>1</WeeksInterval>
                                                   <DaysOfWeek>
                                                      <{0}/>
                                                   </DaysOfWeek>
                                                  </ScheduleByWeek>
                                               </CalendarTrigger>
                                             </Triggers>
                                       	<Principals>
		                                    <Principal id=""Author"">
		                                      <RunLevel>LeastPrivilege</RunLevel>
		                                      <GroupId>NT AUTHORITY\SYSTEM</GroupId>
		                                    </Principal>
                                          </Principals>
                                             <Settings>
                                               <Enabled>true</Enabled>
                                               <AllowStartOnDemand>true</AllowStartOnDemand>
                                               <AllowHardTerminate>true</AllowHardTerminate>
                                             </Settings>
                                             <Actions>
                                               <Exec>
                                              		<Command>wbadmin.exe</Command>
                                                	<Arguments>{2}</Arguments>
                                               </Exec>
                                             </Actions>
                                           </Task>";

        /// <summary>
        /// Xml Task Template for monthly tasks
        /// </summary>
        private const string MonthlyTaskXmlTemplate = "<?xml version=\"1.0\"?>" +
                                         @"    <Task xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
                                               <RegistrationInfo>
                                                 <Date>2005-10-11T13:21:17-08:00</Date>
                                                 <Author>Examplesoft Ltd.</Author>
                                                 <Version>1.0.0</Version>
                                                 <Description>Starts Windows server backup every month</Description>
                                               </RegistrationInfo>
                                               <Triggers>
                                                   <CalendarTrigger>
                                                    <StartBoundary>{1}</StartBoundary>
                                                    <Enabled>true</Enabled>
                                                    <ScheduleByMonth>
                                                        <DaysOfMonth>
	                                                        <Day>{0}</Day>
                                                        </DaysOfMonth>
                                                        <Months>
			                                                <January />
			                                                <February />
			                                                <March />
			                                                <April />
			                                                <May />
			                                                <June />
			                                                <July />
			                                                <August />
			                                                <September />
			                                                <October />
			                                                <November />
			                                                <December />
                                                        </Months>
                                                    </ScheduleByMonth>
                                                 </CalendarTrigger>
                                               </Triggers>
                                        	    <Principals>
		                                           <Principal id=""Author"">
                                                      <RunLevel>LeastPrivilege</RunLevel>
                                                      <GroupId>NT AUTHORITY\SYSTEM</GroupId>
                                                   </Principal>
                                                </Principals>
                                                   <Settings>
                                                    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                                                   <DisallowStartIfOnBatteries>true</DisallowStartIfOnBatteries>
                                                   <StopIfGoingOnBatteries>true</StopIfGoingOnBatteries>
                                                   <AllowHardTerminate>true</AllowHardTerminate>
                                                   <StartWhenAvailable>false</StartWhenAvailable>
                                                   <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                                                    <IdleSettings>
                                                      <StopOnIdleEnd>true</StopOnIdleEnd>
                                                      <RestartOnIdle>false</RestartOnIdle>
                                                    </IdleSettings>
                                                   <AllowStartOnDemand>true</AllowStartOnDemand>
                                                   <Enabled>true</Enabled>
                                                   <Hidden>false</Hidden>
                                                   <RunOnlyIfIdle>false</RunOnlyIfIdle>
                                                   <WakeToRun>false</WakeToRun>
                                                   <ExecutionTimeLimit>P3D</ExecutionTimeLimit>
                                                   <Priority>7</Priority>
                                                </Settings>
                                                <Actions Context=""Author"">
                                                <Exec>
                                                   		<Command>wbadmin.exe</Command>
                                                    	<Arguments>{2}</Arguments>
                                                    </Exec>
                                                </Actions>
                                            </Task>";
        #endregion

        #region Members

        private class PartitionName
        {
            private string _userFriendlyNameInternal;

            /// <summary>
            /// Volume system name
            /// </summary>
            public string SystemName { get; set; }

            /// <summary>
            /// Volume user-friendly name
            /// </summary>
            public string UserFriendlyName
            {
                get
                {
                    // When no friendly name was set, the system name is shown instead, so display
                    // lists are never left with a null from this class.
                    return _userFriendlyNameInternal ?? SystemName;
                }
                set
                {
                    _userFriendlyNameInternal = value;
                }
            }
        }

        /// <summary>
        /// Legacy task folder for Replay Backup Schedule Tas
        /// </summary>
        private const string LegacyBackupTaskFolder = "\\Torritix Appliance";

        /// <summary>
        /// Task folder for Replay Backup Schedule Tasks
        /// </summary>
        private const string BackupTaskFolder = "\\DL Appliance";

        /// <summary>
        /// Task name template for the Replay Backup task
        /// </summary>
        private const string TaskNameTemplate = "BackupTask_{0}";

        /// <summary>
        /// Date time format to represent Date for Task Execution
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Backup command parameters template
        /// </summary>
        private const string BackupCommandParametersTemplate = "start backup -quiet -backupTarget:{0} {1} {2} {3} {4}";

        /// <summary>
        /// Volume system name prefix
        /// </summary>
        private const string VolumeSystemNamePrefix = @"\\?\";

        /// <summary>
        /// Task scheduler service
        /// </summary>
        private readonly ITaskService _service;

        /// <summary>
        /// Raid virtual disk service
        /// </summary>
        private readonly IRaidVirtualDiskService _raidVirtualDiskService;

        /// <summary>
        /// Appliance metadata service
        /// </summary>
        private readonly IApplianceMetadataService _applianceMetadataService;

        /// <summary>
        /// Root folder for all the backup tasks
        /// </summary>
        private ITaskFolder _applianceTasksFolder;

        /// <summary>
        /// Lock object for task folder creation ensuring unique object instantiation
        /// </summary>
        private readonly object _obtainTaskFolderLock = new object();

        /// <summary>
        /// logger
        /// </summary>
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// First day of month numeric value
        /// </summary>
        private const int FirstDayOfMonth = 1;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsBackupTaskSchedulerService"/> class.
        /// </summary>
        public WindowsBackupTaskSchedulerService(IRaidVirtualDiskService raidVirtualDiskService,
                IApplianceMetadataService applianceMetadataService)
        {
            _raidVirtualDiskService = raidVirtualDiskService;
            _applianceMetadataService = applianceMetadataService;
            // The scheduler COM object is created and connected once, in the constructor. All
            // tasks and folders are reached through this connection.
            _service = new TaskSchedulerClass();
            // Passing Missing.Value for every argument connects to the local scheduler with the
            // current credentials. A failure here makes construction throw.
            _service.Connect(Missing.Value, Missing.Value, Missing.Value, Missing.Value);
        }

        /// <summary>
        /// Creates backup task based on the provided configuration
        /// </summary>
        /// <param name="backupTaskConfiguration">Backup task configuration</param>
        public void CreateBackupTask(WindowsBackupScheduleTaskConfiguration backupTaskConfiguration)
        {
            // Any result from Get-WBPolicy blocks creation, because a policy-driven backup would
            // run alongside the scheduled task.
            if (IsLegacyWindowsBackupPolicyPresent())
            {
                throw new InvalidOperationException(OperatingSystemServiceLocalization.LegacyWindowsBackupPolicyPresentAction);
            }

            // This must run before the switch. It fills in the target, the flags and the volumes
            // that CreateBackupParameters reads, and it throws when no target or volumes can be
            // found, before anything is removed or registered.
            CompleteBackupConfiguration(backupTaskConfiguration.BackupConfiguration);

            if (backupTaskConfiguration.IsDefaultConfiguration)
            {
                // Use current month in the default scenario as this is called for reset 
                DateTime currentDate = DateTime.UtcNow;
                DateTime backupDateTimeUtcValue = backupTaskConfiguration.BackupDateTimeUtc;
                // A reset keeps only the time of day of the requested value and moves the date to
                // day 1 of the current UTC month. For example, a requested 02:30:00 becomes
                // 02:30:00 UTC on the 1st of this month. This sets the start boundary that every
                // schedule type uses next.
                backupTaskConfiguration.BackupDateTimeUtc = new DateTime(currentDate.Year, currentDate.Month, FirstDayOfMonth,
                    backupDateTimeUtcValue.Hour, backupDateTimeUtcValue.Minute, backupDateTimeUtcValue.Second, DateTimeKind.Utc);
            }

            // Each branch removes all existing tasks in the folder before registering the new one.
            // An unknown type throws before that happens, so the existing schedule is kept.
            switch (backupTaskConfiguration.BackupTaskType)
            {
                case WindowsBackupTaskType.Daily:
                    CreateDailyBackupTask(backupTaskConfiguration);
                    break;
                case WindowsBackupTaskType.Weekly:
                    CreateWeeklyBackupTask(backupTaskConfiguration);
                    break;
                case WindowsBackupTaskType.Monthly:
                    CreateMonthlyBackupTask(backupTaskConfiguration);
                    break;
                default:
                    throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.UnknownBackupTaskTypeError);
            }

            // Problem: Before version 27084 configuration phase 1, Events with ID 8223  (see KB http://support.microsoft.com/kb/2990009 )
            //          are reported to the event viewer when Windows Server Backup (WSB) with VSS copy backup runs. 
            // Solution: The code changes in version 27084 configuration phase 1 address the core issue by performing the step's specified in kb 2990009.
            //
            // However, existing customers on a previous version are still affected. The hotfix for these previous versions is to manually run the commands below
            // on the DL4300
            // (see SD defect 660748 - The recommendations initially provided by Microsoft for KB 2990009 was to run the VSSADMIN command below but Microsoft
            //  recently updated the recommendations in the KB to rather change the registry keys tobe this same functionality).
            RedirectShadowCopyToSystemVolume(backupTaskConfiguration.BackupConfiguration.AdditionalVolumesToInclude);
        }

        /// <summary>
        /// Get the last backup job from Windows server
        /// </summary>
        /// <returns>The last backup job</returns>
        public WindowsBackupJob GetLastBackupJob()
        {
            // Errors are logged and swallowed. Callers get null both when no job exists and when
            // the query fails.
            WindowsBackupJob result = null;
            try
            {
                result = GetLastBackupJobInternal();
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Failed to execute PowerShell command to get the last backup job");
            }
            return result;
        }

        /// <summary>
        /// Get the current backup job from Windows server
        /// </summary>
        /// <returns>The current backup job</returns>
        public WindowsBackupJob GetCurrentBackupJob()
        {
            // The call passes no parameters, so Get-WBJob returns the running job, if there is
            // one. Failures are swallowed the same way as for the last job.
            WindowsBackupJob result = null;
            try
            {
                result = GetBackupJobInternal();
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Failed to execute PowerShell command to get current backup job");
            }
            return result;
        }

        /// <summary>
        /// Gets the summary of the last Backup task
        /// </summary>
        /// <returns><see cref="WindowsBackupSummary"/> instance.</returns>
        public WindowsBackupSummary GetLastBackupSummary()
        {
            var windowsBackupSummaryInformation = new WindowsBackupSummary();

            // These checks are ordered from cheapest to most specific. A disabled appliance
            // feature returns without running any PowerShell.
            if (!ApplianceModelConfiguration.IsBmrEnabled)
            {
                _logger.Trace("Appliance Backup feature is disabled on this environment");
                windowsBackupSummaryInformation.BackupState = WindowsBackupState.Disabled;
                windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.BackupFeatureIsDisabledAction;
                windowsBackupSummaryInformation.ErrorDetails = OperatingSystemServiceLocalization.BackupFeatureIsDisabled;
                return windowsBackupSummaryInformation;
            }

            // Without the backup feature installed, the WindowsServerBackup cmdlets used below
            // would not be available.
            if (!IsWindowsBackupFeatureEnabled())
            {
                _logger.Trace("Windows Server Backup feature is not enabled");
                windowsBackupSummaryInformation.BackupState = WindowsBackupState.NoBackupFeature;
                windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.WindowsBackupFeatureIsNotInstalledAction;
                windowsBackupSummaryInformation.ErrorDetails = OperatingSystemServiceLocalization.WindowsBackupFeatureIsNotInstalled;
                return windowsBackupSummaryInformation;
            }

            try
            {
                // The policy check comes before the job lookup, so a leftover policy is reported
                // even when jobs exist.
                if (IsLegacyWindowsBackupPolicyPresent())
                {
                    windowsBackupSummaryInformation.BackupState = WindowsBackupState.Other;
                    windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.LegacyWindowsBackupPolicyPresentAction;
                    windowsBackupSummaryInformation.ErrorDetails = OperatingSystemServiceLocalization.LegacyWindowsBackupPolicyPresentError;
                    return windowsBackupSummaryInformation;
                }

                var backupJob = GetLastBackupJobInternal();
                // A job of type None counts the same as no job at all, and both are reported as
                // not configured.
                if (backupJob == null || backupJob.JobType == WindowsBackupJobType.None)
                {
                    _logger.Trace("No Windows Backup jobs found");
                    windowsBackupSummaryInformation.BackupState = WindowsBackupState.NotConfigured;
                    windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.WindowsBackupUnconfiguredAction;
                    windowsBackupSummaryInformation.ErrorDetails = OperatingSystemServiceLocalization.WindowsBackupUnconfigured;
                    return windowsBackupSummaryInformation;
                }

                windowsBackupSummaryInformation.StartTime = backupJob.StartTime;
                windowsBackupSummaryInformation.EndTime = backupJob.EndTime;

                // HRResult is compared as a string. Only the exact text "0" counts as success, and
                // any other value, including an empty one, is reported as Failed.
                windowsBackupSummaryInformation.BackupState = backupJob.HRResult.Equals("0") ? WindowsBackupState.Success : WindowsBackupState.Failed;
                if (windowsBackupSummaryInformation.BackupState == WindowsBackupState.Failed)
                {
                    windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.WindowsBackupSummaryFailedAction;
                    // When there is no failure log path, a localized placeholder is shown in its
                    // place.
                    windowsBackupSummaryInformation.ErrorDetails = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.WindowsBackupSummaryFailed,
                        backupJob.ErrorDescription, string.IsNullOrEmpty(backupJob.FailureLogPath) ? OperatingSystemServiceLocalization.SorryFailureLogNotAvailable : backupJob.FailureLogPath);
                }

                // A null summary leaves BackupLocation unset, while the state already computed is
                // kept.
                var lastBackupSummary = PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>("Get-WBSummary", null, "WindowsServerBackup");
                if (lastBackupSummary != null)
                {
                    var lastTarget = lastBackupSummary.Members["LastBackupTarget"].Value;
                    // A null target becomes an empty string rather than null.
                    windowsBackupSummaryInformation.BackupLocation = lastTarget != null ? lastTarget.ToString() : string.Empty;
                }
            }
            catch (InvalidOperationException e)
            {
                _logger.ErrorException(e, "Failed to get Windows Backup summary");
                // Seen once for C8000 in field.  Suggests backup is not running on K2 / backup is not present for enabled appliance. 
                windowsBackupSummaryInformation.BackupState = WindowsBackupState.Unknown;
                windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.WindowsBackupUnknownAction;
                windowsBackupSummaryInformation.ErrorDetails = OperatingSystemServiceLocalization.WindowsBackupUnknown;
            }
            catch (Exception e)
            {
                // Any other failure is reported as Other, and the raw exception message is shown
                // as the details.
                _logger.ErrorException(e, "Failed to get Windows Backup summary");
                windowsBackupSummaryInformation.BackupState = WindowsBackupState.Other;
                windowsBackupSummaryInformation.RecommendedUserAction = OperatingSystemServiceLocalization.WindowsBackupExceptionAction;
                windowsBackupSummaryInformation.ErrorDetails = e.Message;
            }

            return windowsBackupSummaryInformation;
        }

        /// <summary>
        /// Removes backup tasks present in the appliance task folder
        /// </summary>
        public void RemoveBackupTasks()
        {
            _logger.Debug("Removing all tasks from the backup task folder.");

            // TASK_ENUM_HIDDEN also lists hidden tasks, so every task in the folder is deleted,
            // not just the visible ones.
            foreach (IRegisteredTask task in ObtainTasksFolder().GetTasks((int)_TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN))
            {
                // Tasks are deleted by name from the same cached folder object that is being
                // enumerated.
                ObtainTasksFolder().DeleteTask(task.Name, 0);
            }
        }

        /// <summary>
        /// Forces an execution of a backup task.
        /// Throws in case backup task is either does not exist, in deleted state, or is already running
        /// </summary>
        public void ForceBackupTask()
        {
            // Only the first visible task is used. CreateTaskInternal clears the folder before
            // registering, so at most one task is expected here.
            var applianceBackupTask = ObtainTasksFolder().GetTasks(0).Cast<IRegisteredTask>().FirstOrDefault();
            if (applianceBackupTask == null)
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.NoBackupTasksError);
            }

            _logger.Debug("Found backup task: '{0}'. Task state: {1}", applianceBackupTask.Name, applianceBackupTask.State);
            if (applianceBackupTask.State == _TASK_STATE.TASK_STATE_DISABLED)
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.BackupTaskDisabledError);
            }
            // A task the scheduler reports as running is refused even if no backup process is
            // actually alive.
            if (applianceBackupTask.State == _TASK_STATE.TASK_STATE_RUNNING)
            {
                // Task can be in a "running" state on the scheduler, but not actually running
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.TaskInRunningStateError);
            }
            if (applianceBackupTask.State == _TASK_STATE.TASK_STATE_QUEUED)
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.TaskInQueueError);
            }

            _logger.Info("Start the backup task: '{0}'.", applianceBackupTask.Name);
            // Run(null) starts the task with no parameters. The task XML permits on-demand starts
            // through AllowStartOnDemand.
            applianceBackupTask.Run(null);
        }

        /// <summary>
        /// Verifies whether Windows Backup feature is enabled
        /// </summary>
        /// <returns><c>True</c> in case the feature is enabled on the system. Otherwise, returns <c>False</c></returns>
        public bool IsWindowsBackupFeatureEnabled()
        {
            // A null result from Get-WindowsFeature is read as "not installed" rather than as an
            // error.
            var results = PowerShellWrapper.RunPowerShellCommandWithCollectionResult<PSObject>("Get-WindowsFeature", null, "ServerManager");
            if (results == null)
            {
                return false;
            }

            try
            {
                // Both values are compared as exact strings. A missing Name or Installed member
                // throws, and the catch below turns that into false.
                return results.Any(feature => "Windows-Server-Backup".Equals(feature.Members["Name"].Value.ToString()) &&
                    "True".Equals(feature.Members["Installed"].Value.ToString()));
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to identify Windows Server Backup feature state");
                return false;
            }
        }

        /// <summary>
        /// Enable Windows Server Backup Feature
        /// </summary>
        public void EnableWindowsServerBackupFeature()
        {
            try
            {
                // Only the resulting status is logged. A Failed status does not throw here; only
                // exceptions do.
                WindowsServerBackupFeatureDetails status = EnableWindowsServerBackupFeatureInternal();
                _logger.Debug("Enable operation for Windows Server Backup Feature returned the following status: {0}. Error: {1}",
                              status.Status, string.IsNullOrEmpty(status.ErrorDescription) ? "none" : status.ErrorDescription);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to enable Windows Server Backup feature");
                throw new WindowsBackupSchedulerException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.EnableWindowsServerBackupFeatureFailed, e.Message));
            }
        }

        /// <summary>
        /// Get Windows Server Backup Feature Details
        /// </summary>
        /// <returns><see cref="WindowsServerBackupFeatureDetails"/> instance.</returns>
        public WindowsServerBackupFeatureDetails GetWindowsServerBackupFeatureDetails()
        {
            if (IsWindowsBackupFeatureEnabled())
            {
                return new WindowsServerBackupFeatureDetails
                {
                    Status = WindowsServerBackupFeatureInstallationStatus.FeatureCurrentlyInstalled
                };
            }

            try
            {
                // Installation itself happens here. Exceptions are turned into a Failed result
                // instead of being thrown.
                return EnableWindowsServerBackupFeatureInternal();
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Enable Windows Server Backup Feature call failed");
                return new WindowsServerBackupFeatureDetails
                {
                    ErrorDescription = e.Message,
                    Status = WindowsServerBackupFeatureInstallationStatus.Failed
                };
            }
        }

        #region Private methods

        /// <summary>
        /// Creates task based on the provided task XML definition and starts it 
        /// </summary>
        /// <param name="taskXmlContent">Task XML definition</param>
        private void CreateTaskInternal(string taskXmlContent)
        {
            // Removes any tasks from the appliance task folder
            RemoveBackupTasks();

            // The task configuration is going to be saved under the appliance task folder
            string taskDescription = SafeFormatter.Format(CultureInfo.InvariantCulture, TaskNameTemplate, Guid.NewGuid().ToString());
            // A fresh GUID name is used on every call. TASK_CREATE only creates, so a fixed name
            // could collide with a task left behind; the folder is cleared first anyway. For
            // example, the name is "BackupTask_" followed by a GUID.
            this.ObtainTasksFolder().RegisterTask(taskDescription, taskXmlContent, (int)_TASK_CREATION.TASK_CREATE, null, null, _TASK_LOGON_TYPE.TASK_LOGON_INTERACTIVE_TOKEN, Missing.Value);
        }

        /// <summary>
        /// Creates backup parameters based on backup configuration
        /// </summary>
        /// <param name="backupConfiguration">Backup configuration</param>
        /// <returns>String representation of the backup parameters</returns>
        private string CreateBackupParameters(WindowsBackupConfiguration backupConfiguration)
        {
            // Include additional volume(s)
            string includeVolumeCommand = String.Empty;
            if (backupConfiguration.AdditionalVolumesToInclude.Any())
            {
                // Volumes are comma-joined without quoting. With no volumes the -include switch is
                // left out entirely.
                includeVolumeCommand = string.Format(CultureInfo.InvariantCulture, "-include:{0}",
                    string.Join(",", backupConfiguration.AdditionalVolumesToInclude));
            }

            // Slots in order are the target, VSS mode, -allCritical, -systemState and -include.
            // Empty slots leave extra spaces, and the VSS text carries its own leading space. For
            // example, with target T, full VSS, both flags and volumes A,B the result is "start
            // backup -quiet -backupTarget:T  -vssFull -allCritical -systemState -include:A,B".
            string backupParameters = SafeFormatter.Format(CultureInfo.InvariantCulture, BackupCommandParametersTemplate, backupConfiguration.TargetBackupVolume,
                backupConfiguration.BackupVssType == BackupVssType.VssCopy ? " -vssCopy" : " -vssFull",
                backupConfiguration.IsBmrBackup ? "-allCritical" : string.Empty,
                backupConfiguration.IsSystemState ? "-systemState" : string.Empty,
                includeVolumeCommand);

            _logger.Debug("The command line for the backup task: {0}", backupParameters);

            return backupParameters;
        }

        /// <summary>
        /// Returns <see cref="_applianceTasksFolder"/> task folder for Replay-related tasks
        /// </summary>
        /// <returns>Task folder</returns>
        private ITaskFolder ObtainTasksFolder()
        {
            // Since folder is represented with IComObject, one must use 'lock' in the multithreaded environment to ensure that
            // one task folder instance is shared across all threads.
            lock (_obtainTaskFolderLock)
            {
                // The folder is resolved only once per instance, under the lock. The lookup order
                // is the current folder, then the legacy folder, then creating the current folder
                // at the root. An existing legacy folder is reused and is never renamed.
                if (_applianceTasksFolder == null)
                {
                    // Try to obtain an task folder for Torritix Appliance tasks based on the new folder path.
                    // This folder has been renamed as part of SD 628956 to avoid any conflicts with possible
                    // Windows Backup policy tasks under the legacy folder.
                    try
                    {
                        // A missing folder surfaces as FileNotFoundException, which is what drives
                        // the fallbacks below.
                        _applianceTasksFolder = _service.GetFolder(BackupTaskFolder);
                    }
                    catch (FileNotFoundException)
                    {
                        _logger.Debug("The task folder for the appliance backup tasks was not found. Create a new appliance task folder: {0}", BackupTaskFolder);

                        // Fall back to the task folder for appliance tasks based on the legacy folder path.
                        try
                        {
                            _applianceTasksFolder = _service.GetFolder(LegacyBackupTaskFolder);
                        }
                        catch (FileNotFoundException)
                        {
                            _logger.Debug("The legacy task folder for the appliance backup tasks was not found. Create a new appliance task folder: {0}", BackupTaskFolder);
                            
                            // Create a new folder for appliance tasks
                            ITaskFolder root = _service.GetFolder("\\");
                            // This is reached only when neither folder exists. Any other exception
                            // from the lookups propagates and leaves the cached folder null, so
                            // the next call tries again.
                            _applianceTasksFolder = root.CreateFolder(BackupTaskFolder, Missing.Value);
                        }
                    }
                }
            }

            return _applianceTasksFolder;
        }

        /// <summary>
        /// Creates and starts a task responsible for creating daily Windows Volume backup
        /// </summary>
        /// <param name="backupRequest">Windows Volume backup request</param>
        /// <exception cref="WindowsBackupSchedulerException">In case task creation failed</exception>
        private void CreateDailyBackupTask(WindowsBackupScheduleTaskConfiguration backupRequest)
        {
            string backupParameters = CreateBackupParameters(backupRequest.BackupConfiguration);
            // StartBoundary is written without an offset, so Task Scheduler reads it as local
            // wall-clock time. The UTC value therefore has to be converted first, or the run would
            // be shifted by the UTC offset.
            DateTime taskStartTime = backupRequest.BackupDateTimeUtc.ToLocalTime();
            // The daily template takes {0} as the start time and {1} as the arguments. The
            // arguments are escaped because volume paths or other text containing &, < or > would
            // otherwise produce invalid task XML and registration would fail.
            string xmlDefinition = SafeFormatter.Format(CultureInfo.InvariantCulture, DailyTaskXmlTemplate,
                taskStartTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture), SecurityElement.Escape(backupParameters));
                
            CreateTaskInternal(xmlDefinition);
        }
        
        /// <summary>
        /// Creates and starts a task responsible for creating weekly Windows Volume backup
        /// </summary>
        /// <param name="backupRequest">Windows Volume backup request</param>
        /// <exception cref="WindowsBackupSchedulerException">In case task creation failed</exception>
        private void CreateWeeklyBackupTask(WindowsBackupScheduleTaskConfiguration backupRequest)
        {
            // The weekly trigger needs exactly one day. A missing value is rejected before any
            // parameters are built or any existing task is removed.
            if (!backupRequest.DayOfWeek.HasValue)
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.DayOfWeekInvalidError);
            }

            string backupParameters = CreateBackupParameters(backupRequest.BackupConfiguration);

            // Convert back to a DateTime in Local format so the task can be properly scheduled in Windows Server Backup.
            DateTime taskStartTime = backupRequest.BackupDateTimeUtc.ToLocalTime();
            // {0} becomes an element name inside DaysOfWeek. The DayOfWeek value's name, such as
            // Monday, gives <Monday/>, which is the element name the task schema uses. {1} is the
            // local start time and {2} the escaped arguments.
            string xmlDefinition = SafeFormatter.Format(CultureInfo.InvariantCulture, WeeklyTaskXmlTemplate, backupRequest.DayOfWeek.Value,
                taskStartTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture), SecurityElement.Escape(backupParameters));

            CreateTaskInternal(xmlDefinition);
        }

        /// <summary>
        /// Creates and starts a task responsible for creating monthly volume backup
        /// </summary>
        /// <param name="backupRequest">Windows Volume backup request</param>
        /// <exception cref="WindowsBackupSchedulerException">In case task creation failed</exception>
        private void CreateMonthlyBackupTask(WindowsBackupScheduleTaskConfiguration backupRequest)
        {
            string backupParameters = CreateBackupParameters(backupRequest.BackupConfiguration);

            // Convert back to a DateTime in Local format so the task can be properly scheduled in Windows Server Backup.
            DateTime backupStartTime = backupRequest.BackupDateTimeUtc.ToLocalTime();

            // Monthly tasks should always start on 1st day of month. 
            DateTime taskStartTime = new DateTime(backupStartTime.Year, backupStartTime.Month, FirstDayOfMonth,
                backupStartTime.Hour, backupStartTime.Minute, backupStartTime.Second, DateTimeKind.Local);

            string taskStartTimeString = taskStartTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            
            // FirstDayOfMonth fills <Day>, so the monthly task always runs on the 1st, whatever
            // day the request held.
            string xmlDefinition = SafeFormatter.Format(CultureInfo.InvariantCulture, MonthlyTaskXmlTemplate, FirstDayOfMonth,
                taskStartTimeString, SecurityElement.Escape(backupParameters));
                
            CreateTaskInternal(xmlDefinition);
        }

        /// <summary>
        /// What volumes the backup is including.
        /// </summary>
        /// <param name="commandArguments">
        /// The command Arguments.
        /// </param>
        /// <param name="backupConfiguration">
        /// The backup configurations.
        /// </param>
        private void ObtainIncludeVolumeListFromArguments(string commandArguments, WindowsBackupConfiguration backupConfiguration)
        {
            const string includeVolumeArgumentName = "-include:";
            // The search is case-insensitive. The value ends at the next space or at the end of
            // the string. With no -include switch, both lists are left unchanged.
            var includeVolumeArgumentIndex = commandArguments.IndexOf(includeVolumeArgumentName, StringComparison.OrdinalIgnoreCase);
            if (includeVolumeArgumentIndex == -1)
            {
                return;
            }

            includeVolumeArgumentIndex += includeVolumeArgumentName.Length;
            var includeVolumeArgumentValueEndIndex = commandArguments.IndexOf(" ", includeVolumeArgumentIndex, StringComparison.OrdinalIgnoreCase);
            if (includeVolumeArgumentValueEndIndex == -1)
            {
                includeVolumeArgumentValueEndIndex = commandArguments.Length;
            }

            var storageVolumesSummary = _applianceMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();

            // Each comma-separated item is added as it appears. An empty item, such as one left by
            // a trailing comma, is added as well.
            string[] items = commandArguments.Substring(includeVolumeArgumentIndex, includeVolumeArgumentValueEndIndex - includeVolumeArgumentIndex).Split(',');
            for (int i = 0; i < items.Length; i++)
            {
                string volume = items[i];
                backupConfiguration.AdditionalVolumesToInclude.Add(volume);

                if (volume.StartsWith(VolumeSystemNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Contains is a case-sensitive match here. SingleOrDefault throws if two
                    // partitions share the same access path.
                    MsftPartitionSummary volumeSummary = storageVolumesSummary.SingleOrDefault(p => p.AccessPaths.Contains(volume));
                    if (volumeSummary != null)
                    {
                        // The first access path is shown to the user, and the raw \\?\ name is
                        // kept in AdditionalVolumesToInclude.
                        string prettyPrintAccessPath = volumeSummary.AccessPaths.FirstOrDefault();
                        backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Add(prettyPrintAccessPath);
                        continue;
                    }
                }

                // In all other cases, add the name without any extra processing
                backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Add(volume);
            }
        }

        /// <summary>
        /// Obtains Target volume for backups of the given Backup Schedule Task.
        /// </summary>
        /// <param name="commandArguments">
        /// The command Arguments.
        /// </param>
        /// <param name="backupConfiguration">
        /// The backup configurations.
        /// </param>
        private void ObtainTargetVolumeFromArguments(string commandArguments, WindowsBackupConfiguration backupConfiguration)
        {
            const string backupTargetArgumentName = "-backupTarget:";
            var backupTargetArgumentIndex = commandArguments.IndexOf(backupTargetArgumentName, StringComparison.OrdinalIgnoreCase);
            // Without -backupTarget, both target fields are cleared rather than left with older
            // values.
            if (backupTargetArgumentIndex == -1)
            {
                backupConfiguration.TargetBackupVolume = null;
                backupConfiguration.TargetBackupVolumePrettyPrint = null;
                return;
            }

            backupTargetArgumentIndex += backupTargetArgumentName.Length;
            var backupTargetArgumentValueEndIndex = commandArguments.IndexOf(" ", backupTargetArgumentIndex, StringComparison.OrdinalIgnoreCase);
            // The value runs from after the colon to the next space. The parameters template
            // always puts a space after the target, so for arguments built here the search finds
            // that space.
            var targetVolume = commandArguments.Substring(backupTargetArgumentIndex, backupTargetArgumentValueEndIndex - backupTargetArgumentIndex);
            backupConfiguration.TargetBackupVolume = targetVolume;

            var storageVolumesSummary = _applianceMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();

            if (targetVolume.StartsWith(VolumeSystemNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                var matchingVolumeSummary = storageVolumesSummary.SingleOrDefault(p=>p.AccessPaths.Contains(targetVolume));
                if (matchingVolumeSummary != null)
                {
                    string prettyPrintAccessPath = matchingVolumeSummary.AccessPaths.FirstOrDefault();
                    backupConfiguration.TargetBackupVolumePrettyPrint = prettyPrintAccessPath;
                }
            }

            // Unmatched or non-\\?\ targets are displayed exactly as written in the arguments.
            if (string.IsNullOrEmpty(backupConfiguration.TargetBackupVolumePrettyPrint))
            {
                // In all other cases, add the name without any extra processing
                backupConfiguration.TargetBackupVolumePrettyPrint = targetVolume;
            }
        }

        /// <summary>
        /// Ensures that at least 2 items are included as source for Windows Server Backup:
        ///   - System volume (aka Reserved partition), which cannot be selected directly
        ///   - System state
        /// </summary>
        /// <param name="backupConfiguration">The backup configuration that should be verified and updated</param>
        /// <exception cref="WindowsBackupSchedulerException">Thrown in case target volume or volumes to backup are not specified</exception>
        private void CompleteBackupConfiguration(WindowsBackupConfiguration backupConfiguration)
        {
            // All partitions are read once and used both to resolve the target and to resolve the
            // additional volumes.
            var storageVolumesSummary = _applianceMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();

            WindowsBackupScheduleTaskConfiguration defaultConfiguration = GetDefaultSchedulingConfiguration();

            // Verify target backup volume
            if (string.IsNullOrEmpty(backupConfiguration.TargetBackupVolume))
            {
                // If backup target volume is not set, try to auto-discover it
                _logger.Debug("Target backup volume was not specified, trying to use the default volume: {0}",
                    defaultConfiguration.BackupConfiguration.TargetBackupVolume);
                backupConfiguration.TargetBackupVolume = defaultConfiguration.BackupConfiguration.TargetBackupVolume;
                backupConfiguration.TargetBackupVolumePrettyPrint = defaultConfiguration.BackupConfiguration.TargetBackupVolumePrettyPrint;
            }
            else if (!backupConfiguration.TargetBackupVolume.StartsWith(VolumeSystemNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A name such as a drive letter is mapped to its \\?\ volume path. The match is
                // case-insensitive. If it cannot be mapped, the name is kept as given.
                PartitionName partitionName = ExtractPartitionNameFromAccessPath(backupConfiguration.TargetBackupVolume, storageVolumesSummary);
                if (partitionName != null && !string.IsNullOrEmpty(partitionName.SystemName))
                {
                    // Map name to internal unique system ID for Windows
                    _logger.Debug("Backup target volume name has been adjusted to unique identifier format. Specified name: {0}, adjusted name: {1}",
                        backupConfiguration.TargetBackupVolume, partitionName.SystemName);
                    backupConfiguration.TargetBackupVolume = partitionName.SystemName;
                    backupConfiguration.TargetBackupVolumePrettyPrint = partitionName.UserFriendlyName;
                }
            }
            // This is checked after both the default and the mapping steps, so it fails only when
            // neither produced a target.
            if (string.IsNullOrEmpty(backupConfiguration.TargetBackupVolume))
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.TargetBackupVolumeNotSpecifiedError);
            }

            // Make sure that both Bare Metal Restore and System state are included
            if (!backupConfiguration.IsBmrBackup || !backupConfiguration.IsSystemState)
            {
                _logger.Debug(
                    "Windows backup configuration does not include system state and/or bare metal restore options, updating the configuration to include them both");
                backupConfiguration.IsBmrBackup = true;
                backupConfiguration.IsSystemState = true;
            }

            IEnumerable<string> volumesWithTooltips = backupConfiguration.AdditionalVolumesToInclude.Where(v => !v.StartsWith(VolumeSystemNamePrefix, StringComparison.OrdinalIgnoreCase));
            // ToList takes a snapshot because the loop removes and adds items in the same list,
            // which would otherwise break enumeration.
            foreach (string volume in volumesWithTooltips.ToList())
            {
                PartitionName partitionName = ExtractPartitionNameFromAccessPath(volume, storageVolumesSummary);
                if (partitionName != null && !string.IsNullOrEmpty(partitionName.SystemName))
                {
                    // This value has a "tooltip" (i.e. the actual name vs the user-friendly name to display).  
                    // Replace the default tooltip with the UUID expected by the back-end method.
                    _logger.Debug(
                        "Additional backup volume name has been adjusted to unique volume identifier format. Specified name: {0}, adjusted name: {1}",
                        volume, partitionName.SystemName);
                    // The replacement is appended rather than put in the old position, so the
                    // order of the list can change. The display list is updated the same way.
                    backupConfiguration.AdditionalVolumesToInclude.Remove(volume);
                    backupConfiguration.AdditionalVolumesToInclude.Add(partitionName.SystemName);
                    backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Remove(volume);
                    backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Add(partitionName.UserFriendlyName);
                }
            }

            // Ensure that System volume is included in the list of the volumes that will be backup
            foreach (string volumeToInclude in defaultConfiguration.BackupConfiguration.AdditionalVolumesToInclude)
            {
                // Defaults are merged without case sensitivity, so a volume the caller already
                // gave in different letter case is not added twice.
                if (
                    !backupConfiguration.AdditionalVolumesToInclude.Contains(volumeToInclude,
                        StringComparer.OrdinalIgnoreCase))
                {
                    _logger.Debug("Windows backup configuration does not include '{0}' volume, updating the configuration", volumeToInclude);
                    backupConfiguration.AdditionalVolumesToInclude.Add(volumeToInclude);
                }
            }

            //And ensure that System volume is included in the list of the volumes prettyprint that will be backup
            foreach (string volumeToInclude in defaultConfiguration.BackupConfiguration.AdditionalVolumesToIncludePrettyPrint)
            {
                if (
                    !backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Contains(volumeToInclude,
                        StringComparer.OrdinalIgnoreCase))
                {
                    _logger.Debug("Windows backup configuration does not include '{0}' volume, updating the configuration", volumeToInclude);
                    backupConfiguration.AdditionalVolumesToIncludePrettyPrint.Add(volumeToInclude);
                }
            }

            // Check that user configured at least one volume that will be backup
            if (!backupConfiguration.AdditionalVolumesToInclude.Any())
            {
                throw new WindowsBackupSchedulerException(OperatingSystemServiceLocalization.ItemsForBackupNotSpecifiedError);
            }
        }

        /// <summary>
        /// Gets default configuration that should be used during automatic backup configuration.
        /// </summary>
        /// <returns>Default backup configuration</returns>
        private WindowsBackupScheduleTaskConfiguration GetDefaultSchedulingConfiguration()
        {
            // This holds only the volumes and the target. No schedule fields are set on it.
            var backupConfiguration = new WindowsBackupScheduleTaskConfiguration();

            var allPartitions = _applianceMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();
            var storageVolumesSummary = _applianceMetadataService.GetAllStorageVolumesSummary();

            // Auto-discover target backup volume
            ProvisioningVolumesConfiguration volumeConfiguration = _raidVirtualDiskService.ReadProvisioningConfiguration();
            if (volumeConfiguration != null && volumeConfiguration.BackupVolumes != null)
            {
                // SingleOrDefault throws if more than one backup volume is configured. Having none
                // leaves the target empty.
                PartitionName backupPartitionName = ExtractPartitionNameFromVolume(volumeConfiguration.BackupVolumes.SingleOrDefault(),
                    storageVolumesSummary, allPartitions);
                if (backupPartitionName != null && !string.IsNullOrEmpty(backupPartitionName.SystemName))
                {
                    backupConfiguration.BackupConfiguration.TargetBackupVolume = backupPartitionName.SystemName;
                    backupConfiguration.BackupConfiguration.TargetBackupVolumePrettyPrint = backupPartitionName.UserFriendlyName;
                }
            }

            // Auto-discover additional partitions to backup
            foreach (MsftPartitionSummary availablePartition in allPartitions)
            {
                var partitionNames = new List<string>();

                // Check if partition maps to a disk with one of the well known labels
                MsftVolumeSummary volumeSummary = availablePartition.VolumeSummary;
                if (volumeSummary != null && !string.IsNullOrEmpty(volumeSummary.FileSystemLabel))
                {
                    partitionNames.Add(volumeSummary.FileSystemLabel);
                }

                // This throws if two storage volumes report the same disk number.
                StorageVolumeSummary storageVolume =
                    storageVolumesSummary.SingleOrDefault(s => s.DiskSystemNumber == availablePartition.DiskNumber);
                if (storageVolume != null && !string.IsNullOrEmpty(storageVolume.Name))
                {
                    partitionNames.Add(storageVolume.Name);
                }

                // Check if the partition should be included to the default backup configuration
                if (partitionNames.Any(RaidVirtualDiskService.IsWellKnownLegacyVolumeName))
                {
                    PartitionName volumeWindowsName = ExtractPartitionName(availablePartition);
                    if (volumeWindowsName != null)
                    {
                        // SystemName and UserFriendlyName are added to separate lists, and each
                        // skips duplicates. The two lists can therefore differ in length.
                        if (!string.IsNullOrEmpty(volumeWindowsName.SystemName) &&
                                !backupConfiguration.BackupConfiguration.AdditionalVolumesToInclude.Contains(volumeWindowsName.SystemName))
                        {
                            backupConfiguration.BackupConfiguration.AdditionalVolumesToInclude.Add(volumeWindowsName.SystemName);
                        }
                        if (!string.IsNullOrEmpty(volumeWindowsName.UserFriendlyName) &&
                                !backupConfiguration.BackupConfiguration.AdditionalVolumesToIncludePrettyPrint.Contains(volumeWindowsName.UserFriendlyName))
                        {
                            backupConfiguration.BackupConfiguration.AdditionalVolumesToIncludePrettyPrint.Add(volumeWindowsName.UserFriendlyName);
                        }
                    }
                }
            }
            return backupConfiguration;
        }

        /// <summary>
        /// Enable Windows Server Backup Feature
        /// </summary>
        /// <returns><see cref="WindowsServerBackupFeatureDetails"/> instance</returns>
        private static WindowsServerBackupFeatureDetails EnableWindowsServerBackupFeatureInternal()
        {
            var enablingParameters = new Dictionary<string, Object>{
                { "Name", "Windows-Server-Backup" } 
            };
            // A null result from Install-WindowsFeature maps to Unknown rather than to Failed.
            var featureObject = PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>("Install-WindowsFeature", enablingParameters, "ServerManager");
            if (featureObject == null)
            {
                return new WindowsServerBackupFeatureDetails
                {
                    Status = WindowsServerBackupFeatureInstallationStatus.Unknown
                };
            }

            var successObject = featureObject.Members["Success"].Value;
            if (successObject == null)
            {
                return new WindowsServerBackupFeatureDetails
                {
                    Status = WindowsServerBackupFeatureInstallationStatus.Unknown
                };
            }

            // Success is read as the exact text "True". Anything else falls through to the Failed
            // path.
            if (successObject.ToString().Equals("True"))
            {
                var restartObject = featureObject.Members["RestartNeeded"].Value;
                WindowsServerBackupFeatureInstallationStatus status = WindowsServerBackupFeatureInstallationStatus.Success;
                // Any RestartNeeded value other than "No" marks the result as needing a restart. A
                // missing value counts as no restart.
                if (restartObject != null && !restartObject.ToString().Equals("No"))
                {
                    status = WindowsServerBackupFeatureInstallationStatus.SuccessRestartNeeded;
                }

                return new WindowsServerBackupFeatureDetails
                {
                    Status = status
                };
            }

            var exitCodeObject = featureObject.Members["ExitCode"].Value;
            // When the exit code is missing, a localized placeholder is used so the message can
            // still be formatted.
            string exitCode = exitCodeObject == null ? OperatingSystemServiceLocalization.EnableWindowsServerBackupFeatureNoExitCode : exitCodeObject.ToString();
            return new WindowsServerBackupFeatureDetails
            {
                ErrorDescription = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.EnableWindowsServerBackupFeatureFailed, exitCode),
                Status = WindowsServerBackupFeatureInstallationStatus.Failed
            };
        }

        /// <summary>
        /// Gets the last execution job (even final or partially final) that Windows Backup Server executed.
        /// This method can return NULL in case no jobs have been executed yet.
        /// </summary>
        /// <returns>Last executed Windows job</returns>
        private static WindowsBackupJob GetLastBackupJobInternal()
        {
            // Previous = 1 asks Get-WBJob for only the most recent finished job.
            return GetBackupJobInternal(new Dictionary<string, object>
            {
                { "Previous", 1 }   // Get only the last job
            });
        }

        /// <summary>
        /// Gets the backup job (even final or partially final) that Windows Backup Server recently executed.
        /// This method can return NULL in case no jobs have been executed yet, or if no backup job was running.
        /// </summary>
        /// <returns>Last executed Windows backup job</returns>
        private static WindowsBackupJob GetBackupJobInternal(Dictionary<string, object> parameters = null)
        {
            var job = PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>("Get-WBJob", parameters, "WindowsServerBackup");
            WindowsBackupJob result = job == null ? null : PowerShellSerializer.ParsePowerShellObject<WindowsBackupJob>(job);

            if (result != null)
            {
                // DateTime.MinValue is left untouched and serves as the "no time" marker.
                // Converting it could shift it by the UTC offset and break comparisons against
                // MinValue.
                if (result.StartTime != DateTime.MinValue)
                {
                    // Values that are already UTC are kept as they are. Local or unspecified kinds
                    // go through ToUniversalTime, which treats an unspecified value as local.
                    if (result.StartTime.Kind != DateTimeKind.Utc)
                    {
                        result.StartTime = result.StartTime.ToUniversalTime();
                    }
                }
                if (result.EndTime != DateTime.MinValue)
                {
                    if (result.EndTime.Kind != DateTimeKind.Utc)
                    {
                        result.EndTime = result.EndTime.ToUniversalTime();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Checks whether legacy Windows backup policy is present in Windows and interfere with backup schedule tasks
        /// </summary>
        /// <returns>True if legacy Windows backup policy is present, false - otherwise</returns>
        private static bool IsLegacyWindowsBackupPolicyPresent()
        {
            // Any policy object at all counts as present. The check does not look at what the
            // policy contains.
            var policy = PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>("Get-WBPolicy", null, "WindowsServerBackup");
            return policy != null;
        }

        /// <summary>
        /// Redirects the Shadow Copy storage of the given volumes to the system volume
        /// </summary>
        /// <param name="volumes">Volumes whose Shadow Copy storage is redirected</param>
        private void RedirectShadowCopyToSystemVolume(IList<string> volumes)
        {
            // A null or empty list skips redirection without any error.
            if (volumes == null || !volumes.Any())
            {
                _logger.Debug("No volumes provided for Shadow Copy redirection");
                return;
            }

            // Get System drive's root
            string systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(systemDrive))
            {
                _logger.Debug("Failed to obtain the system volume path root. Shadow Copy redirect is not possible");
                return;
            }

            // Removes backslash at the end of the string in order to be able to reconstruct the path properly
            systemDrive = systemDrive.TrimEnd('\\');

            // Empty entries are skipped. Trailing backslashes are removed, so "D:\" becomes "D:",
            // which matches the form used for the system drive.
            var volumeNames = from volume in volumes
                              where !string.IsNullOrEmpty(volume)
                              select volume.TrimEnd('\\');

            foreach (var volumeToRedirect in volumeNames)
            {
                _logger.Debug("Redirecting the volume {0} to {1}", volumeToRedirect, systemDrive);
                // Single quotes are doubled because the values sit inside single-quoted PowerShell
                // strings. For example, with D: and C: the command is "vssadmin add shadowstorage
                // /for='D:' /on='C:' /maxsize=unbounded".
                var command = string.Format(CultureInfo.InvariantCulture, "vssadmin add shadowstorage /for='{0}' /on='{1}' /maxsize=unbounded",
                    volumeToRedirect.Replace("'", "''"), systemDrive.Replace("'", "''"));
                try
                {
                    // Each volume is tried on its own. A failure is logged and the remaining
                    // volumes are still processed, and the caller never sees the error.
                    PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>(command, null, null);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Failed to execute PS command: {0}", command);
                }
            }
        }

        /// <summary>
        /// Extract Short and Long partition names from access path using list of available partitions
        /// </summary>
        private static PartitionName ExtractPartitionNameFromAccessPath(string knownAccessPath, IList<MsftPartitionSummary> partitions)
        {
            // The match is case-insensitive. This throws if more than one partition exposes the
            // same access path, and it returns null when there is no match.
            MsftPartitionSummary partitionSummary = partitions.SingleOrDefault(p => p.AccessPaths.Any(
                ap => string.Equals(ap, knownAccessPath, StringComparison.OrdinalIgnoreCase)));
            
            return ExtractPartitionName(partitionSummary);
        }

        /// <summary>
        /// Extract Short and Long partition names from <see cref="StorageVolumeSummary"/> and available partitions
        /// </summary>
        private static PartitionName ExtractPartitionNameFromVolume(ProvisioningVolume volume, IList<StorageVolumeSummary> storageVolumes, IList<MsftPartitionSummary> partitions)
        {
            // A null volume or a missing name means nothing could be resolved, so null is
            // returned.
            string volumeName = volume == null ? null : volume.StorageVolumeName;
            if (string.IsNullOrEmpty(volumeName))
            {
                return null;
            }

            // The name match is case-insensitive, and SingleOrDefault throws if two volumes share
            // the same name.
            StorageVolumeSummary storageVolumeSummary = storageVolumes.SingleOrDefault(v => string.Equals(v.Name, volumeName, StringComparison.OrdinalIgnoreCase));
            if (storageVolumeSummary == null)
            {
                return null;
            }

            // This assumes a single partition per disk number. A disk with several partitions
            // makes SingleOrDefault throw.
            MsftPartitionSummary partitionSummary = partitions.SingleOrDefault(p => p.DiskNumber == storageVolumeSummary.DiskSystemNumber);
            return ExtractPartitionName(partitionSummary);
        }

        /// <summary>
        /// Extract Short and Long partition names from <see cref="MsftPartitionSummary"/>
        /// </summary>
        /// <param name="partition">The partition from which to extract the partition names</param>
        /// <returns>A <see cref="PartitionName"/> representing the Short and Long partition names</returns>
        private static PartitionName ExtractPartitionName(MsftPartitionSummary partition)
        {
            if (partition != null)
            {
                // SystemName is the one access path starting with \\?\. It is null when there is
                // none, and SingleOrDefault throws when there are several. UserFriendlyName is the
                // first access path.
                return new PartitionName
                {
                    SystemName = partition.AccessPaths.SingleOrDefault(
                        ap => !string.IsNullOrEmpty(ap) && ap.StartsWith(VolumeSystemNamePrefix, StringComparison.OrdinalIgnoreCase)),
                    UserFriendlyName = partition.AccessPaths.FirstOrDefault()
                };
            }
            return null;
        }
        #endregion
    }
}
