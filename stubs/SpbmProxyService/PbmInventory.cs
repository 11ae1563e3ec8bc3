// The SPBM stand-in's own in-memory storage policy service (no part of VMware's SDK): the
// profiles of one vCenter, which objects ("vm-3", "vm-3:2000") they are associated with and
// which datastores satisfy them, as a test fills them. PbmService finds it by the host (and port) of its Url.
using System;
using System.Collections.Generic;

namespace SpbmProxyService
{
    public class PbmInventory
    {
        private static readonly Dictionary<string, PbmInventory> _servers = new Dictionary<string, PbmInventory>(StringComparer.OrdinalIgnoreCase);

        public IList<PbmProfile> Profiles { get; } = new List<PbmProfile>();

        /// <summary>The profile id each object key is associated with.</summary>
        public IDictionary<string, string> Associations { get; } = new Dictionary<string, string>();

        /// <summary>The datastore ids that satisfy each profile id.</summary>
        public IDictionary<string, string[]> CompatibleDatastores { get; } = new Dictionary<string, string[]>();

        public static void Register(string host, PbmInventory inventory)
        {
            lock (_servers)
            {
                _servers[host] = inventory;
            }
        }

        public static void Unregister(string host)
        {
            lock (_servers)
            {
                _servers.Remove(host);
            }
        }

        internal static PbmInventory Find(string host)
        {
            lock (_servers)
            {
                _servers.TryGetValue(host, out PbmInventory inventory);
                return inventory;
            }
        }
    }
}
