// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
namespace TaskScheduler
{
    public interface ITaskFolder
    {
        string Path { get; }

        ITaskFolder CreateFolder(string subFolderName, object sddl);

        IRegisteredTask RegisterTask(string path, string xmlText, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl);

        IRegisteredTaskCollection GetTasks(int flags);

        void DeleteTask(string name, int flags);
    }
}
