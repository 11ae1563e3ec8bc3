/*
 * Wraps a vSphere environment browser reference, adding nothing beyond base object behaviour.
 */
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxEnvironmentBrowser : EsxObjectBase
    {
        public EsxEnvironmentBrowser(ManagedObjectReference mor)
            : base(mor)
        {

        }
    }
}
