// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
using System;
using System.Collections.Generic;
using System.IO;

namespace TaskScheduler
{
    /// <summary>
    /// The local machine's scheduler. All instances share the folders of the process.
    /// </summary>
    public class TaskSchedulerClass : ITaskService
    {
        /// <summary>
        /// Every folder by its full path (case-insensitive, as Windows names them); the root is "\".
        /// </summary>
        public static IDictionary<string, TaskFolder> Folders { get; } = NewFolders();

        private bool _connected;

        /// <summary>
        /// Forgets every folder and task (the root stays).
        /// </summary>
        public static void Reset()
        {
            lock (Folders)
            {
                Folders.Clear();
                Folders.Add("\\", new TaskFolder("\\"));
            }
        }

        public void Connect(object serverName, object user, object domain, object password)
        {
            _connected = true;
        }

        /// <summary>
        /// A missing folder throws FileNotFoundException, as the interop maps the scheduler's
        /// ERROR_FILE_NOT_FOUND.
        /// </summary>
        public ITaskFolder GetFolder(string path)
        {
            if (!_connected)
            {
                throw new InvalidOperationException("The Task Scheduler service is not connected.");
            }

            lock (Folders)
            {
                if (!Folders.TryGetValue(path, out TaskFolder folder))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                }

                return folder;
            }
        }

        private static IDictionary<string, TaskFolder> NewFolders()
        {
            return new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase) { { "\\", new TaskFolder("\\") } };
        }
    }
}
