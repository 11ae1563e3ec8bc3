/*
 * Base for inventory objects identified by a managed object reference, with Id and EsxType read
 * from that reference and name and parent filled through SetProperty. Parent and GetChildren look
 * objects up by id in the ObjectsProvider's AllObjects map, so ObjectsProvider must be set before
 * they are used. Values fetched from the server are cached through EsxServer under keys of the
 * form property_Id, and every SetProperty call evicts matching keys from the default MemoryCache.
 * Equality and hashing use name, parent id, id and type.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Caching;

    using Replay.Common.Contracts.Virtualization.VSphereApi;

    public class EsxObjectBase : IEsxObject
    {
        protected const string ConfigKey = "config";

        internal EsxObjectBase(VimApi.ManagedObjectReference mor)
        {
            Mor = mor;
        }

        public string Id
        {
            get { return Mor == null ? null : Mor.Value; }
        }

        public string ParentId
        {
            get { return ParentMor == null ? null : ParentMor.Value; }
        }

        public string Name { get; protected set; }

        public string EsxType
        {
            get { return Mor == null ? null : Mor.type; }
        }

        public VimApi.ManagedObjectReference Mor { get; private set; }

        public VimApi.ManagedObjectReference ParentMor { get; protected set; }

        /// <summary>
        /// Null when there is no parent id or the id is not in AllObjects.
        /// </summary>
        public EsxObjectBase Parent
        {
            get
            {
                var parentId = ParentId;
                EsxObjectBase parent = null;
                if (!string.IsNullOrEmpty(parentId))
                {
                    ObjectsProvider.AllObjects.TryGetValue(parentId, out parent);
                }

                return parent;
            }
        }

        internal IEsxServerInternal EsxServer { get; set; }

        internal IEsxObjectsProvider ObjectsProvider { get; set; }

        /// <summary>
        /// Walks up the Parent chain comparing Ids. The walk starts at Parent, so an object is not
        /// its own descendant, and it stops at the first parent missing from AllObjects. Any
        /// argument not derived from EsxObjectBase gives false.
        /// </summary>
        public virtual bool IsDescendantOf(IEsxObject esxObject)
        {
            var esxObjectBase = esxObject as EsxObjectBase;
            if (esxObjectBase == null)
            {
                return false;
            }

            for (var current = Parent; current != null; current = current.Parent)
            {
                if (current.Id == esxObjectBase.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// XOR of the same four fields Equals compares, so equal objects hash alike; the hash
        /// changes when SetProperty updates the name or the parent.
        /// </summary>
        public override int GetHashCode()
        {
            var result = Name != null ? Name.GetHashCode() : 0;
            result ^= ParentId != null ? ParentId.GetHashCode() : 0;
            result ^= Id != null ? Id.GetHashCode() : 0;
            result ^= EsxType != null ? EsxType.GetHashCode() : 0;

            return result;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance with the same fields.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((EsxObjectBase)obj);
        }

        /// <summary>
        /// Returns the text before the first '[', e.g. "disk[2].size" gives "disk"; a name with no
        /// '[' gives an empty string, not the name itself.
        /// </summary>
        public static string CleanNestedProperty(string name)
        {
            var nameBeforeSquareBracket = name.IndexOf('[');
            return nameBeforeSquareBracket != -1 ? name.Substring(0, nameBeforeSquareBracket) : string.Empty;
        }

        /// <summary>
        /// Two nulls compare equal, one null compares unequal, and otherwise Equals decides.
        /// </summary>
        public static bool operator ==(EsxObjectBase left, EsxObjectBase right)
        {
            if (!ReferenceEquals(left, null) && !ReferenceEquals(right, null))
            {
                return left.Equals(right);
            }

            if (ReferenceEquals(left, null) && ReferenceEquals(right, null))
            {
                return true;
            }

            return false;
        }

        public static bool operator !=(EsxObjectBase left, EsxObjectBase right)
        {
            return !(left == right);
        }

        /// <summary>
        /// viewKind is ignored here; returns direct children, matched by ParentId, ordered by
        /// EsxType.
        /// </summary>
        public virtual IEnumerable<IEsxObject> GetChildren(InventoryViewKind viewKind)
        {
            return ObjectsProvider.AllObjects.Values.Where(obj => obj.ParentId == Id).OrderBy(obj => obj.EsxType);
        }

        /// <summary>
        /// The key combines property and Id, e.g. "config" on Id "vm-42" gives "config_vm-42".
        /// forceCacheUpdate skips the lookup and refetches; a null result is never cached, so it is
        /// fetched again on each call.
        /// </summary>
        public object GetOrSetCachedProperty(string key, bool forceCacheUpdate = false)
        {
            var cacheKey = GetCacheKeyForAgent(key);

            if (!forceCacheUpdate && EsxServer.IsCacheContains(cacheKey))
            {
                return EsxServer.GetCachedValue(cacheKey);
            }

            var value = EsxServer.GetDynamicProperty(Mor, key);
            if (value != null)
            {
                EsxServer.SetCachedValue(cacheKey, value);
            }

            return value;
        }

        /// <summary>
        /// Only "name" and "parent" update fields, but every call clears the cache entries for that
        /// property name.
        /// </summary>
        internal virtual void SetProperty(string name, object value)
        {
            switch (name)
            {
                case "name":
                    Name = value == null ? null : value.ToString();
                    break;

                case "parent":
                    ParentMor = value as VimApi.ManagedObjectReference;
                    break;
            }

            ClearCacheIfNeeded(name);
        }

        protected bool Equals(EsxObjectBase other)
        {
            return string.Equals(Name, other.Name) && string.Equals(ParentId, other.ParentId)
                && string.Equals(Id, other.Id) && string.Equals(EsxType, other.EsxType);
        }

        private string GetCacheKeyForAgent(string key)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", key, Id);
        }

        /// <summary>
        /// Scans every entry in MemoryCache.Default; a key qualifies when it starts with the
        /// property name, ignoring case, and contains this object's Id. For "config" on "vm-42",
        /// "config_vm-42" is removed through EsxServer.
        /// </summary>
        private void ClearCacheIfNeeded(string name)
        {
            var keysToRemove = MemoryCache.Default.
                               Where(x => x.Key.StartsWith(name, StringComparison.OrdinalIgnoreCase) && x.Key.Contains(Id))
                               .Select(x => x.Key)
                               .ToList();

            foreach (var key in keysToRemove)
            {
                EsxServer.RemoveCachedValue(key);
            }
        }
    }
}
