// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> _members;

        internal PSMemberInfoCollection(IEnumerable<T> members = null)
        {
            _members = members == null ? new List<T>() : members.ToList();
        }

        /// <summary>
        /// The member of that name, ignoring case as PowerShell does; null when there is none.
        /// </summary>
        public T this[string name] => _members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(T member)
        {
            _members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
