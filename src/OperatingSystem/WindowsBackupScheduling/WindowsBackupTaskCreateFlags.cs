using Replay.Common.Contracts.OperatingSystem;

namespace Replay.Common.Implementation.OperatingSystem.WindowsBackupScheduling
{
    /// <remarks>
    /// From https://msdn.microsoft.com/en-us/library/windows/desktop/aa380266(v=vs.85).aspx.
    /// </remarks>
    enum WindowsBackupTaskCreateFlags
    {
        /// <summary>
        /// Values are bit flags that may be combined; TaskCreateOrUpdate is 0x0006.
        /// </summary>
        TaskValidateOnly = 0x0001,

        /// <summary>
        /// Fail the call if a job with the same name already exists and returned existing job, else create a new job and return it.
        /// </summary>
        TaskCreate = 0x0002,

        /// <summary>
        /// Fail the call if a job of the same name doesn't exist, else update existing job and return it.
        /// </summary>
        TaskUpdate = 0x0004,

        /// <summary>
        /// If a job of the same name doesn't exist create it; else update and return the existing job.
        /// </summary>
        TaskCreateOrUpdate = TaskCreate | TaskUpdate,

        /// <summary>
        /// TaskDisable can be combined with a create or update flag.
        /// </summary>
        TaskDisable = 0x0008,

        /// <summary>
        /// Don't add the caller to the job's DACL. If the flag is not specified, and the DACL would be updated because of the call, the principal associated with the call will be automatically appended to the ACL (i.e. owner rights granted).
        /// </summary>
        TaskDontAddPrincipalAce = 0x0010,

        /// <summary>
        /// Don't attach any registration-time triggers to the job.
        /// </summary>
        TaskIgnoreRegistrationTriggers = 0x0020,
    }
}
