// Stands in for the TaskScheduler COM interop (tlbimp of taskschd.dll, Task Scheduler 2.0), which no
// registry serves and whose COM server does not run here: a plain in-memory scheduler. The members the
// library calls; folders and tasks live in TaskSchedulerClass.Folders, where a test reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// Not an interop type: the stand-in's folder of registered tasks.
    /// </summary>
    public class TaskFolder : ITaskFolder
    {
        private const int AlreadyExists = unchecked((int)0x800700B7);
        private const int MalformedXml = unchecked((int)0x8004131A);
        private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        private readonly List<RegisteredTask> _tasks = new List<RegisteredTask>();

        public TaskFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// The tasks of this folder, hidden ones included, in registration order.
        /// </summary>
        public IList<RegisteredTask> Tasks
        {
            get { lock (_tasks) { return _tasks.ToList(); } }
        }

        /// <summary>
        /// Takes a name under this folder or a full path from the root.
        /// </summary>
        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            string path = subFolderName.StartsWith("\\", StringComparison.Ordinal)
                ? subFolderName
                : Path.TrimEnd('\\') + "\\" + subFolderName;

            lock (TaskSchedulerClass.Folders)
            {
                if (TaskSchedulerClass.Folders.ContainsKey(path))
                {
                    throw new COMException("Cannot create a file when that file already exists.", AlreadyExists);
                }

                var folder = new TaskFolder(path);
                TaskSchedulerClass.Folders.Add(path, folder);
                return folder;
            }
        }

        /// <summary>
        /// The XML must be well-formed; its Settings give Enabled (else the task is disabled) and
        /// Hidden. TASK_CREATE refuses a name in use, TASK_UPDATE needs one.
        /// </summary>
        public IRegisteredTask RegisterTask(string path, string xmlText, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl)
        {
            XDocument definition;
            try
            {
                definition = XDocument.Parse(xmlText);
            }
            catch (XmlException e)
            {
                throw new COMException("The task XML is malformed. " + e.Message, MalformedXml);
            }

            XElement settings = definition.Root?.Element(TaskNamespace + "Settings");
            var task = new RegisteredTask(path, xmlText, logonType)
            {
                Hidden = (bool?)settings?.Element(TaskNamespace + "Hidden") ?? false,
                State = ((bool?)settings?.Element(TaskNamespace + "Enabled") ?? true) ? _TASK_STATE.TASK_STATE_READY : _TASK_STATE.TASK_STATE_DISABLED
            };

            lock (_tasks)
            {
                int existing = _tasks.FindIndex(t => string.Equals(t.Name, path, StringComparison.OrdinalIgnoreCase));
                bool create = (flags & (int)_TASK_CREATION.TASK_CREATE) != 0, update = (flags & (int)_TASK_CREATION.TASK_UPDATE) != 0;
                if (existing >= 0 ? !update : !create)
                {
                    throw existing >= 0
                        ? (Exception)new COMException("Cannot create a file when that file already exists.", AlreadyExists)
                        : new FileNotFoundException("The system cannot find the file specified.", path);
                }

                if (existing >= 0)
                {
                    _tasks[existing] = task;
                }
                else
                {
                    _tasks.Add(task);
                }
            }

            return task;
        }

        /// <summary>
        /// Hidden tasks are listed only with TASK_ENUM_HIDDEN.
        /// </summary>
        public IRegisteredTaskCollection GetTasks(int flags)
        {
            bool withHidden = (flags & (int)_TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN) != 0;
            lock (_tasks)
            {
                return new RegisteredTaskCollection(_tasks.Where(t => withHidden || !t.Hidden).ToList());
            }
        }

        public void DeleteTask(string name, int flags)
        {
            lock (_tasks)
            {
                if (_tasks.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", name);
                }
            }
        }

        private sealed class RegisteredTaskCollection : List<IRegisteredTask>, IRegisteredTaskCollection
        {
            public RegisteredTaskCollection(IEnumerable<IRegisteredTask> tasks)
                : base(tasks)
            {
            }
        }
    }
}
