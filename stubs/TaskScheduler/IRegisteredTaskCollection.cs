// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
using System.Collections;

namespace TaskScheduler
{
    public interface IRegisteredTaskCollection : IEnumerable
    {
    }
}
