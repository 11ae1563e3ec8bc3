// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
namespace TaskScheduler
{
    /// <summary>
    /// Not an interop type: the stand-in's registered task. Nothing runs: Run counts the starts;
    /// a test sets State as the real scheduler would report it.
    /// </summary>
    public class RegisteredTask : IRegisteredTask
    {
        public RegisteredTask(string name, string xml, _TASK_LOGON_TYPE logonType)
        {
            Name = name;
            Xml = xml;
            LogonType = logonType;
        }

        public string Name { get; }

        /// <summary>
        /// The task definition as registered.
        /// </summary>
        public string Xml { get; }

        public _TASK_LOGON_TYPE LogonType { get; }

        public bool Hidden { get; set; }

        public _TASK_STATE State { get; set; }

        public int RunCount { get; private set; }

        public void Run(object parameters)
        {
            RunCount++;
        }
    }
}
