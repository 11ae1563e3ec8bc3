// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Reads a pipeline's stream (here: what the run wrote, all of it present).
    /// </summary>
    public sealed class PipelineReader<T>
    {
        private readonly Queue<T> _items;

        internal PipelineReader(IEnumerable<T> items)
        {
            _items = new Queue<T>(items);
        }

        /// <summary>
        /// The number of items not read yet.
        /// </summary>
        public int Count => _items.Count;

        /// <summary>
        /// The next item, or default(T) when none is left.
        /// </summary>
        public T Read()
        {
            return _items.Count > 0 ? _items.Dequeue() : default(T);
        }

        public Collection<T> ReadToEnd()
        {
            var items = new Collection<T>();
            while (_items.Count > 0)
            {
                items.Add(_items.Dequeue());
            }

            return items;
        }
    }
}
