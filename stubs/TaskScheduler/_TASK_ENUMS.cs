// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
namespace TaskScheduler
{
    public enum _TASK_CREATION
    {
        TASK_VALIDATE_ONLY = 0x1,
        TASK_CREATE = 0x2,
        TASK_UPDATE = 0x4,
        TASK_CREATE_OR_UPDATE = 0x6,
        TASK_DISABLE = 0x8,
        TASK_DONT_ADD_PRINCIPAL_ACE = 0x10,
        TASK_IGNORE_REGISTRATION_TRIGGERS = 0x20
    }

    public enum _TASK_LOGON_TYPE
    {
        TASK_LOGON_NONE = 0,
        TASK_LOGON_PASSWORD = 1,
        TASK_LOGON_S4U = 2,
        TASK_LOGON_INTERACTIVE_TOKEN = 3,
        TASK_LOGON_GROUP = 4,
        TASK_LOGON_SERVICE_ACCOUNT = 5,
        TASK_LOGON_INTERACTIVE_TOKEN_OR_PASSWORD = 6
    }

    public enum _TASK_STATE
    {
        TASK_STATE_UNKNOWN = 0,
        TASK_STATE_DISABLED = 1,
        TASK_STATE_QUEUED = 2,
        TASK_STATE_READY = 3,
        TASK_STATE_RUNNING = 4
    }

    public enum _TASK_ENUM_FLAGS
    {
        TASK_ENUM_HIDDEN = 0x1
    }
}
