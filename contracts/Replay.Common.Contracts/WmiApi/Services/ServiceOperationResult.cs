using System.ComponentModel;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Failure codes of the Win32_Service methods.
    /// </summary>
    public enum ServiceOperationResult
    {
        [Description("The request is not supported.")]
        NotSupported = 1,

        [Description("The user did not have the necessary access.")]
        AccessDenied = 2,

        [Description("The service cannot be stopped because other services that are running are dependent on it.")]
        DependentServicesRunning = 3,

        [Description("The requested control code is not valid, or it is unacceptable to the service.")]
        InvalidServiceControl = 4,

        [Description("The requested control code cannot be sent to the service because the state of the service is equal to Stopped, Starting, or Stopping.")]
        ServiceCannotAcceptControl = 5,

        [Description("The service has not been started.")]
        ServiceNotActive = 6,

        [Description("The service did not respond to the start request in a timely fashion.")]
        ServiceRequestTimeout = 7,

        [Description("Unknown failure when starting the service.")]
        UnknownFailure = 8,

        [Description("The directory path to the service executable file was not found.")]
        PathNotFound = 9,

        [Description("The service is already running.")]
        ServiceAlreadyRunning = 10,

        [Description("The database to add a new service is locked.")]
        ServiceDatabaseLocked = 11,

        [Description("A dependency this service relies on has been removed from the system.")]
        ServiceDependencyDeleted = 12,

        [Description("The service failed to find the service needed from a dependent service.")]
        ServiceDependencyFailure = 13,

        [Description("The service has been disabled from the system.")]
        ServiceDisabled = 14,

        [Description("The service does not have the correct authentication to run on the system.")]
        ServiceLogonFailed = 15,

        [Description("This service is being removed from the system.")]
        ServiceMarkedForDeletion = 16,

        [Description("The service has no execution thread.")]
        ServiceNoThread = 17,

        [Description("The service has circular dependencies when it starts.")]
        StatusCircularDependency = 18,

        [Description("A service is running under the same name.")]
        StatusDuplicateName = 19,

        [Description("The service name has invalid characters.")]
        StatusInvalidName = 20,

        [Description("Invalid parameters have been passed to the service.")]
        StatusInvalidParameter = 21,

        [Description("The account under which this service runs is either invalid or lacks the permissions to run the service.")]
        StatusInvalidServiceAccount = 22,

        [Description("The service exists in the database of services available from the system.")]
        StatusServiceExists = 23,

        [Description("The service is currently paused in the system.")]
        ServiceAlreadyPaused = 24
    }
}
