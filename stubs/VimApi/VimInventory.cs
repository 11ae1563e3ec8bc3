// The vSphere stand-in's own in-memory server (no part of VMware's SDK): one ESXi host or vCenter
// with its managed objects (folders, datacenters, compute resources, hosts, resource pools,
// datastores and their files, virtual machines, snapshots, tasks), which a test fills. VimService
// finds it by the host (and port) of its Url and answers its calls from it. The datastores' files
// are real files in a folder (see DatastoreFiles); a snapshot gives each disk a delta disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VimApi
{
    public class VimInventory
    {
        private static readonly Dictionary<string, VimInventory> _servers = new Dictionary<string, VimInventory>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, ManagedObjectReference> _mors = new Dictionary<string, ManagedObjectReference>();
        private readonly Dictionary<string, Dictionary<string, object>> _properties = new Dictionary<string, Dictionary<string, object>>();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private int _nextId = 1;

        /// <summary>
        /// An ESXi host ("HostAgent", "embeddedEsx") or, with isVcenter, a vCenter ("VirtualCenter", "vpx"),
        /// whose datastores are folders in datastoresFolder (by default a new folder in the temp folder).
        /// </summary>
        public VimInventory(bool isVcenter = false, string version = "7.0.3", string build = "19193900", string datastoresFolder = null)
        {
            Files = new DatastoreFiles(datastoresFolder ?? Path.Combine(Path.GetTempPath(), "vim-" + Guid.NewGuid().ToString("N")));
            Content = new ServiceContent
            {
                about = new AboutInfo
                {
                    name = isVcenter ? "VMware vCenter Server" : "VMware ESXi",
                    fullName = (isVcenter ? "VMware vCenter Server " : "VMware ESXi ") + version + " build-" + build,
                    version = version,
                    build = build,
                    apiType = isVcenter ? "VirtualCenter" : "HostAgent",
                    productLineId = isVcenter ? "vpx" : "embeddedEsx",
                    instanceUuid = isVcenter ? Guid.NewGuid().ToString() : null
                },
                rootFolder = Add("Folder", "group-d1", null, "Datacenters"),
                propertyCollector = Add("PropertyCollector", "propertyCollector", null, null),
                sessionManager = Add("SessionManager", "SessionManager", null, null),
                taskManager = Add("TaskManager", "TaskManager", null, null),
                licenseManager = Add("LicenseManager", "LicenseManager", null, null),
                searchIndex = Add("SearchIndex", "SearchIndex", null, null),
                fileManager = Add("FileManager", "FileManager", null, null)
            };

            if (isVcenter)
            {
                Content.setting = Add("OptionManager", "VpxSettings", null, null);
            }
        }

        public ServiceContent Content { get; }

        public string UserName { get; set; } = "root";

        public string Password { get; set; } = "password";

        /// <summary>Datastore files and folders ("[ds1] vm1/vm1.vmx", folders end with '/') with their sizes, as files in Files.Folder.</summary>
        public DatastoreFiles Files { get; }

        /// <summary>The calls made, "Method target" (e.g. "ReconfigVM_Task vm-3").</summary>
        public IList<string> Calls { get; } = new List<string>();

        /// <summary>A fault a task of this method name ends with; the test sets it, one use.</summary>
        public IDictionary<string, MethodFault> FailNextTask { get; } = new Dictionary<string, MethodFault>();

        /// <summary>The changed areas QueryChangedDiskAreas reports for a disk, by "vmId:deviceKey".</summary>
        public IDictionary<string, DiskChangeInfo> ChangedAreas { get; } = new Dictionary<string, DiskChangeInfo>();

        internal object SyncRoot { get; } = new object();

        /// <summary>Serves the calls to "host" (port 443) or "host:port".</summary>
        public static void Register(string host, VimInventory inventory)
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

        internal static VimInventory Find(string host)
        {
            lock (_servers)
            {
                _servers.TryGetValue(host, out VimInventory inventory);
                return inventory;
            }
        }

        /// <summary>The licences the license manager reports; none until a test sets them.</summary>
        public void SetLicenses(params LicenseManagerLicenseInfo[] licenses)
        {
            Set(Content.licenseManager, "licenses", licenses);
        }

        /// <summary>Ends every session, as a server restart or session timeout does.</summary>
        public void ExpireSessions()
        {
            lock (SyncRoot)
            {
                _sessions.Clear();
            }
        }

        public ManagedObjectReference Add(string type, string id, ManagedObjectReference parent, string name)
        {
            lock (SyncRoot)
            {
                // Generated ids are the lower-cased type and one counter shared by all types (a
                // datacenter then its three folders give "datacenter-1", "folder-2", "folder-3",
                // "folder-4"), unlike vCenter's forms such as "vm-5" or "group-v3"; only the root
                // folder and the singleton managers get fixed ids.
                id = id ?? type.ToLowerInvariant() + "-" + _nextId++;
                var mor = new ManagedObjectReference { type = type, Value = id };
                _mors[id] = mor;
                _properties[id] = new Dictionary<string, object>();
                if (parent != null)
                {
                    _properties[id]["parent"] = parent;
                }

                if (name != null)
                {
                    _properties[id]["name"] = name;
                }

                return mor;
            }
        }

        /// <summary>A datacenter under the root folder with its "vm", "host" and "datastore" folders.</summary>
        public ManagedObjectReference AddDatacenter(string name)
        {
            ManagedObjectReference dc = Add("Datacenter", null, Content.rootFolder, name);
            Set(dc, "vmFolder", Add("Folder", null, dc, "vm"));
            Set(dc, "hostFolder", Add("Folder", null, dc, "host"));
            Set(dc, "datastoreFolder", Add("Folder", null, dc, "datastore"));
            return dc;
        }

        /// <summary>A compute resource with one host and its root pool "Resources"; returns the host.</summary>
        public ManagedObjectReference AddHost(ManagedObjectReference datacenter, string name, string ipAddress, bool cluster = false)
        {
            ManagedObjectReference cr = Add(cluster ? "ClusterComputeResource" : "ComputeResource", null, (ManagedObjectReference)Get(datacenter, "hostFolder"), name);
            ManagedObjectReference pool = Add("ResourcePool", null, cr, "Resources");
            ManagedObjectReference browser = Add("EnvironmentBrowser", null, null, null);
            Set(cr, "resourcePool", pool);
            Set(pool, "owner", cr);
            Set(cr, "environmentBrowser", browser);
            Set(cr, "datastore", new ManagedObjectReference[0]);
            Set(browser, "configTarget", new ConfigTarget { network = new[] { new VirtualMachineNetworkInfo { network = new NetworkSummary { name = "VM Network", accessible = true } } } });
            Set(browser, "configOption", new VirtualMachineConfigOption { defaultDevice = new VirtualDevice[] { new VirtualIDEController { key = 200 }, new VirtualIDEController { key = 201, busNumber = 1 } } });
            Set(browser, "configOptionDescriptor", new[] { new VirtualMachineConfigOptionDescriptor { key = "vmx-13", description = "ESXi 6.5", createSupported = true } });

            ManagedObjectReference host = Add("HostSystem", null, cr, name);
            Set(cr, "host", new[] { host });
            Set(host, "vm", new ManagedObjectReference[0]);
            Set(host, "config.product.version", Content.about.version);
            Set(host, "config.product.build", Content.about.build);
            Set(host, "config.product.fullName", Content.about.fullName);
            Set(host, "hardware.systemInfo.uuid", Guid.NewGuid().ToString());
            // Every host reports the same fixed CPU, 2 packages, 12 cores and 24 threads at 2.4
            // GHz, whatever a real host's hardware would show.
            Set(host, "hardware.cpuInfo", new HostCpuInfo { numCpuPackages = 2, numCpuCores = 12, numCpuThreads = 24, hz = 2400000000 });
            Set(host, "hardware.cpuPkg", new[] { new HostCpuPackage { index = 0, hz = 2400000000, description = "CPU 0" }, new HostCpuPackage { index = 1, hz = 2400000000, description = "CPU 1" } });
            Set(host, "runtime", new HostRuntimeInfo { connectionState = "connected" });
            Set(host, "runtime.connectionState", "connected");
            // Stays null even when the inventory is a vCenter, whereas a host managed by vCenter
            // reports that server's address here.
            Set(host, "summary.managementServerIp", null);
            Set(host, "config.network.dnsConfig", new HostDnsConfig { hostName = name.Split('.')[0], domainName = name.Contains(".") ? name.Substring(name.IndexOf('.') + 1) : null });
            Set(host, "config.network.vnic", new[] { new HostVirtualNic { device = "vmk0", portgroup = "Management Network", spec = new HostVirtualNicSpec { ip = new HostIpConfig { ipAddress = ipAddress } } } });
            return host;
        }

        /// <summary>A datastore (with its browser) that the compute resources of the given hosts see.</summary>
        public ManagedObjectReference AddDatastore(ManagedObjectReference datacenter, string name, long capacity, long freeSpace, params ManagedObjectReference[] hosts)
        {
            ManagedObjectReference ds = Add("Datastore", null, (ManagedObjectReference)Get(datacenter, "datastoreFolder"), name);
            ManagedObjectReference browser = Add("HostDatastoreBrowser", null, null, null);
            Set(browser, "datastore", ds);
            Set(ds, "browser", browser);
            Set(ds, "summary.name", name);
            Set(ds, "summary.type", "VMFS");
            Set(ds, "summary.capacity", capacity);
            Set(ds, "summary.freeSpace", freeSpace);
            Set(ds, "info.maxFileSize", capacity);
            Set(ds, "summary.accessible", true);
            Set(ds, "summary.maintenanceMode", "normal");
            Set(ds, "host", hosts);
            foreach (ManagedObjectReference host in hosts)
            {
                var cr = (ManagedObjectReference)Get(host, "parent");
                Set(cr, "datastore", ((ManagedObjectReference[])Get(cr, "datastore")).Concat(new[] { ds }).ToArray());
            }

            Files["[" + name + "] "] = 0;
            return ds;
        }

        /// <summary>A powered-off virtual machine on the host's root pool, in the datacenter's vm folder.</summary>
        public ManagedObjectReference AddVirtualMachine(ManagedObjectReference host, ManagedObjectReference datastore, string name, params VirtualDevice[] devices)
        {
            var cr = (ManagedObjectReference)Get(host, "parent");
            ManagedObjectReference folder = (ManagedObjectReference)Get(DatacenterOf(cr), "vmFolder");
            // Every machine added this way gets the same fixed guest, a Windows Server guest id
            // with 4096 MB and 2 CPUs, and a .vmx path of "[datastore] name/name.vmx".
            return CreateVirtualMachine(folder, (ManagedObjectReference)Get(cr, "resourcePool"), new VirtualMachineConfigSpec
            {
                name = name,
                guestId = "windows9Server64Guest",
                memoryMB = 4096,
                numCPUs = 2,
                files = new VirtualMachineFileInfo { vmPathName = "[" + Get(datastore, "summary.name") + "] " + name + "/" + name + ".vmx" },
                deviceChange = devices.Select(d => new VirtualDeviceConfigSpec { operation = VirtualDeviceConfigSpecOperation.add, device = d }).ToArray()
            });
        }

        public void Set(ManagedObjectReference obj, string path, object value)
        {
            lock (SyncRoot)
            {
                _properties[obj.Value][path] = value;
            }
        }

        /// <summary>
        /// A property by its path: a stored path, or a stored path followed by fields and
        /// ["key"] lookups into arrays of keyed objects (e.g. config.extraConfig["a"]). Null when unset.
        /// </summary>
        public object Get(ManagedObjectReference obj, string path)
        {
            lock (SyncRoot)
            {
                if (obj == null || !_properties.TryGetValue(obj.Value, out Dictionary<string, object> properties))
                {
                    return null;
                }

                if (properties.TryGetValue(path, out object value))
                {
                    return value;
                }

                List<string> segments = Regex.Matches(path, @"\[""[^""]*""\]|[^.\[]+").Cast<Match>().Select(m => m.Value).ToList();
                for (int count = segments.Count - 1; count > 0; count--)
                {
                    string prefix = string.Join(".", segments.Take(count)).Replace(".[", "[");
                    if (properties.TryGetValue(prefix, out value))
                    {
                        return segments.Skip(count).Aggregate(value, Navigate);
                    }
                }

                return null;
            }
        }

        internal IEnumerable<ManagedObjectReference> Objects(string type)
        {
            lock (SyncRoot)
            {
                return _mors.Values.Where(m => type == null || m.type == type).ToList();
            }
        }

        internal bool Exists(ManagedObjectReference obj)
        {
            lock (SyncRoot)
            {
                return obj != null && _mors.ContainsKey(obj.Value);
            }
        }

        internal void Remove(ManagedObjectReference obj)
        {
            lock (SyncRoot)
            {
                _mors.Remove(obj.Value);
                _properties.Remove(obj.Value);
            }
        }

        internal IEnumerable<string> StoredPaths(ManagedObjectReference obj)
        {
            lock (SyncRoot)
            {
                return _properties[obj.Value].Keys.ToList();
            }
        }

        internal string OpenSession()
        {
            lock (SyncRoot)
            {
                string key = Guid.NewGuid().ToString();
                _sessions.Add(key);
                return key;
            }
        }

        internal bool IsSession(string key)
        {
            lock (SyncRoot)
            {
                return key != null && _sessions.Contains(key);
            }
        }

        internal void CloseSession(string key)
        {
            lock (SyncRoot)
            {
                _sessions.Remove(key ?? string.Empty);
            }
        }

        internal ManagedObjectReference DatacenterOf(ManagedObjectReference obj)
        {
            while (obj != null && obj.type != "Datacenter")
            {
                obj = (ManagedObjectReference)Get(obj, "parent");
            }

            return obj;
        }

        internal ManagedObjectReference DatastoreByName(string name)
        {
            return Objects("Datastore").FirstOrDefault(ds => string.Equals((string)Get(ds, "summary.name"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"[ds1]vm1/a.vmdk" and "[ds1] vm1/a.vmdk" name the same file.</summary>
        internal static string NormalizePath(string datastorePath)
        {
            Match match = Regex.Match(datastorePath ?? string.Empty, @"^\[([^\]]*)\]\s*(.*)$");
            return match.Success ? "[" + match.Groups[1].Value + "] " + match.Groups[2].Value : datastorePath;
        }

        /// <summary>
        /// Gives each disk that snapshots cover (not an independent one) a delta disk
        /// "<disk>-00000N.vmdk" (the first N free), a copy of its backing, which becomes its parent.
        /// </summary>
        internal void AddDeltaDisks(ManagedObjectReference vm)
        {
            foreach (VirtualDisk disk in SnapshotDisks(vm))
            {
                var backing = (VirtualDiskFlatVer2BackingInfo)disk.backing;
                var delta = (VirtualDiskFlatVer2BackingInfo)Copy(backing);
                string name = Regex.Replace(backing.fileName, @"(-\d{6})?\.vmdk$", string.Empty);
                delta.fileName = Enumerable.Range(1, 999999).Select(n => name + "-" + n.ToString("D6", CultureInfo.InvariantCulture) + ".vmdk").First(f => !Files.ContainsKey(f));
                delta.parent = backing;
                // The delta starts as a full copy of its parent's data and metadata, whereas a
                // server's delta disk starts empty and holds only the blocks written after the
                // snapshot.
                Files.CopyDisk(backing.fileName, delta.fileName, true);
                disk.backing = delta;
            }
        }

        /// <summary>Each delta disk starts again as a copy of the disk the snapshot holds.</summary>
        internal void RevertDisks(ManagedObjectReference vm, ManagedObjectReference snapshot)
        {
            VirtualDevice[] taken = ((VirtualMachineConfigInfo)Get(snapshot, "config")).hardware.device;
            foreach (VirtualDisk disk in SnapshotDisks(vm))
            {
                var backing = (VirtualDiskFlatVer2BackingInfo)disk.backing;
                // Only disks that have a delta are reverted: the current delta file keeps its name
                // and gets the snapshot's disk data written over it, whereas a server discards
                // that delta and makes a new one.
                if (backing.parent != null && taken.FirstOrDefault(d => d.key == disk.key)?.backing is VirtualDiskFlatVer2BackingInfo then)
                {
                    backing.parent = (VirtualDiskFlatVer2BackingInfo)Copy(then);
                    Files.CopyDisk(then.fileName, backing.fileName, true);
                }
            }
        }

        /// <summary>Writes each disk's data over its base disk, deletes its delta disks and attaches the base again.</summary>
        internal void ConsolidateDisks(ManagedObjectReference vm)
        {
            foreach (VirtualDisk disk in SnapshotDisks(vm))
            {
                var backing = (VirtualDiskFlatVer2BackingInfo)disk.backing;
                var root = backing;
                while (root.parent != null)
                {
                    root = root.parent;
                }

                if (root != backing)
                {
                    // Because each delta here is a full copy, writing only the newest delta over
                    // the base keeps all data, while a server merges each delta's blocks down the
                    // chain.
                    Files.CopyDisk(backing.fileName, root.fileName, false);
                }

                for (; backing.parent != null; backing = backing.parent)
                {
                    Files.Remove(backing.fileName);
                }

                disk.backing = root;
            }
        }

        internal ManagedObjectReference CreateVirtualMachine(ManagedObjectReference folder, ManagedObjectReference pool, VirtualMachineConfigSpec spec)
        {
            ManagedObjectReference vm = Add("VirtualMachine", null, folder, spec.name);
            string vmPath = NormalizePath(spec.files?.vmPathName);
            // guestFullName repeats guestId, where a server reports a readable guest name; tools
            // version is fixed at 11269, and uuid and locationId are new random GUIDs unless the
            // spec gives a uuid.
            var config = new VirtualMachineConfigInfo
            {
                name = spec.name,
                guestId = spec.guestId,
                guestFullName = spec.guestId,
                version = spec.version ?? "vmx-13",
                uuid = spec.uuid ?? Guid.NewGuid().ToString(),
                locationId = Guid.NewGuid().ToString(),
                firmware = spec.firmware ?? "bios",
                files = new VirtualMachineFileInfo { vmPathName = vmPath },
                tools = new ToolsConfigInfo { toolsVersion = 11269 },
                hardware = new VirtualHardware { memoryMB = (int)spec.memoryMB, numCPU = spec.numCPUs, device = new VirtualDevice[0] },
                extraConfig = spec.extraConfig ?? new OptionValue[0]
            };
            Set(vm, "config", config);
            Set(vm, "resourcePool", pool);
            Set(vm, "summary", new VirtualMachineSummary
            {
                vm = vm,
                runtime = new VirtualMachineRuntimeInfo { connectionState = VirtualMachineConnectionState.connected, powerState = VirtualMachinePowerState.poweredOff },
                guest = new VirtualMachineGuestSummary { toolsStatus = VirtualMachineToolsStatus.toolsNotRunning },
                config = new VirtualMachineConfigSummary { name = spec.name, vmPathName = vmPath, uuid = config.uuid },
                storage = new VirtualMachineStorageSummary()
            });
            Set(vm, "guest", new GuestInfo { toolsStatus = VirtualMachineToolsStatus.toolsNotRunning });
            // An object with no fields, not the file-layout data a server reports for a machine.
            Set(vm, "layout", new object());
            ManagedObjectReference datastore = DatastoreByName(Regex.Match(vmPath ?? string.Empty, @"^\[([^\]]*)\]").Groups[1].Value);
            Set(vm, "datastore", datastore == null ? new ManagedObjectReference[0] : new[] { datastore });
            Set(vm, "storage", new VirtualMachineStorageInfo
            {
                timestamp = DateTime.UtcNow,
                perDatastoreUsage = datastore == null ? new VirtualMachineUsageOnDatastore[0] : new[] { new VirtualMachineUsageOnDatastore { datastore = datastore } }
            });
            if (vmPath != null)
            {
                Files[vmPath] = 0;
            }

            var cr = (ManagedObjectReference)Get(pool, "owner");
            ManagedObjectReference host = ((ManagedObjectReference[])Get(cr, "host") ?? new ManagedObjectReference[0]).FirstOrDefault();
            if (host != null)
            {
                Set(host, "vm", ((ManagedObjectReference[])Get(host, "vm")).Concat(new[] { vm }).ToArray());
                ((VirtualMachineSummary)Get(vm, "summary")).runtime.host = host;
            }

            Reconfigure(vm, new VirtualMachineConfigSpec { deviceChange = spec.deviceChange });
            return vm;
        }

        /// <summary>Applies a reconfiguration as the server does; a fault names what failed.</summary>
        internal MethodFault Reconfigure(ManagedObjectReference vm, VirtualMachineConfigSpec spec)
        {
            var config = (VirtualMachineConfigInfo)Get(vm, "config");
            var devices = config.hardware.device.ToList();
            foreach (VirtualDeviceConfigSpec change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0])
            {
                var backing = change.device.backing as VirtualDeviceFileBackingInfo;
                string file = NormalizePath(backing?.fileName);
                if (change.operation == VirtualDeviceConfigSpecOperation.remove)
                {
                    devices.RemoveAll(d => d.key == change.device.key);
                    if (change.fileOperationSpecified && change.fileOperation == VirtualDeviceConfigSpecFileOperation.destroy && file != null)
                    {
                        Files.Remove(file);
                    }

                    continue;
                }

                if (file != null && change.device is VirtualDisk)
                {
                    bool exists = Files.ContainsKey(file);
                    if (change.fileOperationSpecified && change.fileOperation == VirtualDeviceConfigSpecFileOperation.create)
                    {
                        if (exists)
                        {
                            return new FileAlreadyExists { file = file };
                        }

                        // The file gets the full capacity whatever the backing's provisioning, so
                        // capacityInKB 1048576 makes a 1073741824-byte file even for a thin disk.
                        Files[file] = ((VirtualDisk)change.device).capacityInKB * 1024;
                    }
                    else if (!exists)
                    {
                        return new FileNotFound { file = file };
                    }

                    backing.fileName = file;
                    backing.datastore = DatastoreByName(file.Substring(1, file.IndexOf(']') - 1));
                }

                if (change.operation == VirtualDeviceConfigSpecOperation.edit)
                {
                    devices.RemoveAll(d => d.key == change.device.key);
                }
                else if (change.device.key <= 0 || devices.Any(d => d.key == change.device.key))
                {
                    // A device of any type with a key of 0 or less, or a key already in use, gets
                    // one above the highest key in use but at least 2000: keys 200 and 2000 give
                    // 2001, an empty list gives 2000.
                    change.device.key = Math.Max(2000, devices.Select(d => d.key + 1).DefaultIfEmpty(0).Max());
                }

                devices.Add(change.device);
            }

            config.hardware.device = devices.ToArray();
            if (spec.memoryMBSpecified)
            {
                config.hardware.memoryMB = (int)spec.memoryMB;
            }

            if (spec.changeTrackingEnabledSpecified)
            {
                config.changeTrackingEnabled = spec.changeTrackingEnabled;
            }

            if (spec.extraConfig != null)
            {
                // An option given with an empty value is stored with that empty value, whereas a
                // server removes the option; other given keys replace the entry with the same key
                // and add new ones after the rest.
                config.extraConfig = config.extraConfig.Where(o => spec.extraConfig.All(n => n.key != o.key))
                    .Concat(spec.extraConfig.Select(o => new OptionValue { key = o.key, value = o.value })).ToArray();
            }

            config.guestId = spec.guestId ?? config.guestId;
            config.firmware = spec.firmware ?? config.firmware;
            return null;
        }

        /// <summary>A deep copy of a data object, as a SOAP round trip gives each side its own.</summary>
        internal static object Copy(object value)
        {
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(Copy(copy.GetValue(i)), i);
                }

                return copy;
            }

            if (!(value is DynamicData) && !(value is ManagedObjectReference))
            {
                return value;
            }

            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            foreach (FieldInfo field in clone.GetType().GetFields())
            {
                field.SetValue(clone, Copy(field.GetValue(clone)));
            }

            return clone;
        }

        private IEnumerable<VirtualDisk> SnapshotDisks(ManagedObjectReference vm)
        {
            return ((VirtualMachineConfigInfo)Get(vm, "config")).hardware.device.OfType<VirtualDisk>()
                .Where(d => d.backing is VirtualDiskFlatVer2BackingInfo backing && !(backing.diskMode ?? string.Empty).StartsWith("independent", StringComparison.Ordinal));
        }

        private static object Navigate(object value, string segment)
        {
            if (value == null)
            {
                return null;
            }

            if (segment.StartsWith("[", StringComparison.Ordinal))
            {
                string key = segment.Substring(2, segment.Length - 4);
                return ((Array)value).Cast<object>().FirstOrDefault(item => string.Equals(Navigate(item, "key") as string, key, StringComparison.Ordinal));
            }

            FieldInfo field = value.GetType().GetField(segment);
            if (field != null)
            {
                return field.GetValue(value);
            }

            PropertyInfo property = value.GetType().GetProperty(segment);
            return property?.GetValue(value, null);
        }
    }
}
