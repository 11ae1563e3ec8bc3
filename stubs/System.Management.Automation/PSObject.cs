// Stands in for Windows PowerShell 5.1 (System.Management.Automation), a host program that does not
// run here: no registry serves a net48 runtime (PowerShellStandard.Library is reference-only and lacks
// RunspaceConfiguration and Pipeline). The members the library calls; what a pipeline outputs is
// what the ScriptHost a test installs hands back.
using System.Linq;
using System.Reflection;

namespace System.Management.Automation
{
    /// <summary>
    /// Wraps an object: its public properties, plus note properties added to it.
    /// </summary>
    public class PSObject
    {
        private readonly object _baseObject;

        public PSObject()
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        public PSObject(object obj)
        {
            _baseObject = obj ?? throw new ArgumentNullException(nameof(obj));
            Properties = new PSMemberInfoCollection<PSPropertyInfo>(
                obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Select(p => (PSPropertyInfo)new PSProperty(obj, p)));
        }

        public object BaseObject => _baseObject ?? PSCustomObject.SelfInstance;

        /// <summary>
        /// The base object's public properties, then the note properties added.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; }

        /// <summary>
        /// All members; the stand-in's objects have properties only, so these are the Properties.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Members => Properties;

        public override string ToString()
        {
            return _baseObject == null ? string.Empty : _baseObject.ToString();
        }

        private sealed class PSProperty : PSPropertyInfo
        {
            private readonly object _instance;
            private readonly PropertyInfo _property;

            public PSProperty(object instance, PropertyInfo property)
                : base(property.Name)
            {
                _instance = instance;
                _property = property;
            }

            public override object Value
            {
                get
                {
                    try
                    {
                        return _property.GetValue(_instance);
                    }
                    catch (TargetInvocationException ex)
                    {
                        throw new GetValueException("Exception getting \"" + Name + "\": \"" + ex.InnerException.Message + "\"", ex.InnerException);
                    }
                }
            }
        }
    }
}
