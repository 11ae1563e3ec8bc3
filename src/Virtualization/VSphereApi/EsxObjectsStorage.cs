/*
 * Keeps ESX inventory objects in one concurrent dictionary keyed by object Id. Typed views
 * (datacenters, hosts, VMs and so on) filter that same dictionary by runtime type. The views are
 * built lazily but hold no copies, so every add, remove or clear shows up in all of them at once.
 * Objects added here get this storage as their ObjectsProvider. Parent lookups walk ParentMor
 * links through the stored objects.
 */
using System.Collections.Concurrent;
using System.Linq;
using Replay.Common.Contracts.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  public class EsxObjectsStorage : IEsxObjectsStorage
  {
    /// <summary>
    /// The single backing store. Every typed view reads it directly.
    /// </summary>
    private readonly ConcurrentDictionary<string, EsxObjectBase> _objects = new ConcurrentDictionary<string, EsxObjectBase>();
    private readonly Lazy<IEsxObjectsDictionary<EsxObjectBase>> _allObjects;
    private readonly Lazy<IEsxObjectsDictionary<EsxDatacenter>> _datacenters;
    private readonly Lazy<IEsxObjectsDictionary<EsxDatastore>> _datastores;
    private readonly Lazy<IEsxObjectsDictionary<EsxComputeResource>> _computeResources;
    private readonly Lazy<IEsxObjectsDictionary<EsxResourcePool>> _resourcePools;
    private readonly Lazy<IEsxObjectsDictionary<EsxHostSystem>> _hostSystems;
    private readonly Lazy<IEsxObjectsDictionary<EsxVirtualMachine>> _virtualMachines;
    private readonly Lazy<IEsxObjectsDictionary<EsxFolder>> _folders;
    private readonly Lazy<IEsxObjectsDictionary<EsxVirtualApp>> _virtualApps;

    public EsxObjectsStorage()
    {
      // Because EsxObjectBase is the filter type, AllObjects passes every stored object.
      _allObjects = CreateLazyFilterFor<EsxObjectBase>();
      _datacenters = CreateLazyFilterFor<EsxDatacenter>();
      _datastores = CreateLazyFilterFor<EsxDatastore>();
      _computeResources = CreateLazyFilterFor<EsxComputeResource>();
      _hostSystems = CreateLazyFilterFor<EsxHostSystem>();
      _resourcePools = CreateLazyFilterFor<EsxResourcePool>();
      _virtualMachines = CreateLazyFilterFor<EsxVirtualMachine>();
      _folders = CreateLazyFilterFor<EsxFolder>();
      _virtualApps = CreateLazyFilterFor<EsxVirtualApp>();
    }

    public IEsxObjectsDictionary<EsxObjectBase> AllObjects
    {
      get { return _allObjects.Value; }
    }

    public IEsxObjectsDictionary<EsxDatacenter> Datacenters
    {
      get { return _datacenters.Value; }
    }

    public IEsxObjectsDictionary<EsxDatastore> Datastores
    {
      get { return _datastores.Value; }
    }

    public IEsxObjectsDictionary<EsxComputeResource> ComputeResources
    {
      get { return _computeResources.Value; }
    }

    public IEsxObjectsDictionary<EsxResourcePool> ResourcePools
    {
      get { return _resourcePools.Value; }
    }

    public IEsxObjectsDictionary<EsxHostSystem> HostSystems
    {
      get { return _hostSystems.Value; }
    }

    public IEsxObjectsDictionary<EsxVirtualMachine> VirtualMachines
    {
      get { return _virtualMachines.Value; }
    }

    public IEsxObjectsDictionary<EsxFolder> Folders
    {
      get { return _folders.Value; }
    }

    public IEsxObjectsDictionary<EsxVirtualApp> VirtualApps
    {
      get { return _virtualApps.Value; }
    }

    /// <summary>
    /// When the Id is already present, the existing object stays, the new one is not stored, and
    /// its ObjectsProvider is left untouched. The method then returns false.
    /// </summary>
    public bool TryAdd(EsxObjectBase esxObject)
    {
      var succeed = _objects.TryAdd(esxObject.Id, esxObject);
      if (succeed)
      {
        esxObject.ObjectsProvider = this;
      }
      return succeed;
    }

    public bool Remove(string id)
    {
      EsxObjectBase result;
      return _objects.TryRemove(id, out result);
    }

    public void Clear()
    {
      _objects.Clear();
    }

    /// <summary>
    /// Starting at startMor, the method follows ParentMor links until it reaches a reference whose
    /// type is one of esxTypeNames and returns that reference's Value. If startMor already matches,
    /// its own Value is returned. The method returns null when the chain ends or reaches an object
    /// that is not in storage before a match.
    /// </summary>
    public string FindParentIdByEsxTypeName(VimApi.ManagedObjectReference startMor, params string[] esxTypeNames)
    {
      var tmpMor = startMor;
      // The ContainsKey check stops the walk at references that are not stored, so the indexer
      // below never throws here.
      while (tmpMor != null && !esxTypeNames.Contains(tmpMor.type) && AllObjects.ContainsKey(tmpMor.Value))
      {
        var objectData = AllObjects[tmpMor.Value];
        tmpMor = objectData.ParentMor;
      }
      return tmpMor != null && esxTypeNames.Contains(tmpMor.type) ? tmpMor.Value : null;
    }

    private Lazy<IEsxObjectsDictionary<T>> CreateLazyFilterFor<T>()
      where T : EsxObjectBase
    {
      // The closure captures the shared dictionary rather than a snapshot, which keeps each view
      // live.
      return new Lazy<IEsxObjectsDictionary<T>>(() => new EsxObjectsDictionary<T>(_objects));
    }

    private class EsxObjectsDictionary<T> : IEsxObjectsDictionary<T>
      where T : EsxObjectBase
    {
      private readonly Predicate<EsxObjectBase> _filter;
      private readonly ConcurrentDictionary<string, EsxObjectBase> _dictionary;

      public EsxObjectsDictionary(ConcurrentDictionary<string, EsxObjectBase> dictionary)
      {
        _dictionary = dictionary;
        _filter = x => (x is T);
      }

      /// <summary>
      /// Count and ContainsKey enumerate the whole shared dictionary on each call, so their cost
      /// grows with all stored objects, not only those of type T.
      /// </summary>
      public int Count
      {
        get { return Keys.Count(); }
      }

      public IEnumerable<string> Keys
      {
        get { return _dictionary.Where(x => _filter(x.Value)).Select(x => x.Key); }
      }

      public IEnumerable<T> Values
      {
        get { return _dictionary.Values.Where(x => _filter(x)).Cast<T>(); }
      }

      /// <summary>
      /// Throws KeyNotFoundException both when the Id is absent and when the stored object is not
      /// of type T.
      /// </summary>
      public T this[string key]
      {
        get
        {
          T result;
          if (TryGetValue(key, out result))
          {
            return result;
          }

          var message = string.Format(CultureInfo.InvariantCulture, "Esx object with specified Id: '{0}' was not found", key);
          throw new KeyNotFoundException(message);
        }
      }

      public IEnumerable<T> WhereParentId(string parentId)
      {
        // The comparison is ordinal and ignores case. A null parentId matches objects whose
        // ParentId is null.
        return Values.Where((obj) => string.Equals(parentId, obj.ParentId, StringComparison.OrdinalIgnoreCase));
      }

      public IEnumerable<T> WhereIds(IEnumerable<string> ids)
      {
        // ids is searched once per stored object of type T.
        return Values.Where((obj) => ids.Contains(obj.Id));
      }

      public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
      {
        // Pairs are keyed by each object's Id. This equals the dictionary key for objects added
        // through TryAdd.
        return Values.Select(x => new KeyValuePair<string, T>(x.Id, x)).GetEnumerator();
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public bool ContainsKey(string key)
      {
        return Keys.Contains(key);
      }

      public bool TryGetValue(string key, out T value)
      {
        EsxObjectBase tmp;
        var result = _dictionary.TryGetValue(key, out tmp);
        value = tmp as T;
        // A stored object of another type makes `as T` yield null, so this returns false with
        // value set to null.
        return result && value != null && _filter(value);
      }
    }
  }
}
