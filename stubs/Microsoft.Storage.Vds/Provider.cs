// Stand-in for Microsoft.Storage.Vds.Provider (IVdsProvider) of the VDS interop library: a VDS
// provider known by name; only a SoftwareProvider holds packs.
using System;

namespace Microsoft.Storage.Vds
{
    public class Provider : IDisposable
    {
        public string Name { get; set; }

        public ProviderFlags Flags { get; set; }

        internal Service Service { get; set; }

        public void Dispose()
        {
        }
    }
}
