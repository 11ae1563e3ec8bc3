// Stand-in for Microsoft.Storage.Vds.SoftwareProvider (IVdsSwProvider) of the VDS interop library:
// the basic or dynamic disk provider and its packs, which a test adds with Add.
using System;
using System.Collections.Generic;

namespace Microsoft.Storage.Vds
{
    public class SoftwareProvider : Provider
    {
        private readonly List<Pack> _packs = new List<Pack>();

        public Collection<Pack> Packs => new Collection<Pack>(_packs);

        internal IEnumerable<Pack> PackList => _packs;

        public void Add(Pack pack)
        {
            pack.Provider = this;
            _packs.Add(pack);
        }

        /// <summary>A new, empty, online pack of this provider.</summary>
        public Pack CreatePack()
        {
            var pack = new Pack { Name = "Pack" + (_packs.Count + 1) };
            Add(pack);
            return pack;
        }
    }
}
