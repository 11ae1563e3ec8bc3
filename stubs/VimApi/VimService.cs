// Stand-in for VimApi.VimService, the vim25 SOAP client of VMware's vSphere Web Services SDK
// (wsdl.exe-made, SoapHttpClientProtocol), which no registry serves. It sends nothing over the
// network: each call is answered by the VimInventory registered for the host[:port] of Url (an unknown
// host fails as an unresolvable name). Faults come as SoapException whose detail element carries
// the fault type in xsi:type, as the real client raises them; tasks finish at once and are read
// back through RetrieveProperties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace VimApi
{
    /// <summary>
    /// Answers each vim25 call from the in-memory VimInventory of the Url's host, where the real
    /// client would call a server. Login stores the session key in the vmware_soap_session cookie,
    /// and Session checks that cookie before a call goes on. Calls that change state are logged to
    /// the inventory's Calls list, by Record or by Task. Task runs its work under SyncRoot and
    /// stores an already finished TaskInfo. Unlike the real service, the work is done before the
    /// call returns, and several arguments are ignored.
    /// </summary>
    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    public class VimService : SoapHttpClientProtocol
    {
        private const string SessionCookie = "vmware_soap_session";

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return Server().Content;
        }

        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            VimInventory server = Server();
            if (userName != server.UserName || password != server.Password)
            {
                throw Fault(new InvalidLogin(), "Cannot complete login due to an incorrect user name or password.");
            }

            string key = server.OpenSession();
            CookieContainer.Add(new Uri(Url), new Cookie(SessionCookie, key, "/"));
            return new UserSession { key = key, userName = userName, loginTime = DateTime.UtcNow };
        }

        public void Logout(ManagedObjectReference _this)
        {
            Server().CloseSession(CookieContainer?.GetCookies(new Uri(Url))[SessionCookie]?.Value);
        }

        public DateTime CurrentTime(ManagedObjectReference _this)
        {
            Session();
            return DateTime.UtcNow;
        }

        /// <summary>
        /// An object spec with a traversal visits every object of the inventory; only objects whose
        /// type has a property spec are returned, with the requested properties that are set.
        /// </summary>
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            VimInventory server = Session();
            var result = new List<ObjectContent>();
            foreach (PropertyFilterSpec spec in specSet)
            {
                foreach (ObjectSpec objectSpec in spec.objectSet)
                {
                    IEnumerable<ManagedObjectReference> objects = new[] { objectSpec.obj };
                    if (objectSpec.selectSet != null && objectSpec.selectSet.Length > 0)
                    {
                        // The real service starts at the object and follows the TraversalSpec
                        // paths named in selectSet. This stub ignores what they contain and scans
                        // the whole inventory whenever selectSet is non-empty, so it can also
                        // return objects that the traversal would not reach.
                        objects = server.Objects(null).Where(o => o.Value != objectSpec.obj.Value || !objectSpec.skip);
                    }

                    foreach (ManagedObjectReference obj in objects)
                    {
                        PropertySpec propertySpec = spec.propSet.FirstOrDefault(p => p.type == obj.type);
                        if (propertySpec == null)
                        {
                            continue;
                        }

                        if (!server.Exists(obj))
                        {
                            throw Fault(new ManagedObjectNotFound { obj = obj }, "The object '" + obj.type + ":" + obj.Value + "' has already been deleted or has not been completely created");
                        }

                        IEnumerable<string> paths = propertySpec.all ? server.StoredPaths(obj) : propertySpec.pathSet ?? new string[0];
                        DynamicProperty[] properties = paths.Select(p => new DynamicProperty { name = p, val = VimInventory.Copy(server.Get(obj, p)) }).Where(p => p.val != null).ToArray();
                        result.Add(new ObjectContent { obj = obj, propSet = properties.Length == 0 ? null : properties });
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// The real CreateFilter registers the spec so that later WaitForUpdates calls report
        /// changes to it. Here the spec and partialUpdates are ignored, and only a PropertyFilter
        /// reference is created.
        /// </summary>
        public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            return Session().Add("PropertyFilter", null, null, null);
        }

        /// <summary>Nothing changes behind the library's back here, so there is never an update to report.</summary>
        public UpdateSet WaitForUpdates(ManagedObjectReference _this, string version)
        {
            Session();
            return null;
        }

        /// <summary>
        /// The real method asks a running task to cancel. Here every task made by Task has finished
        /// before its reference is returned, so the call is only logged.
        /// </summary>
        public void CancelTask(ManagedObjectReference _this)
        {
            Record(Session(), "CancelTask", _this);
        }

        /// <summary>
        /// The key and host arguments, which choose the option set on a real server, are ignored;
        /// the stored configOption is returned whatever they hold.
        /// </summary>
        public VirtualMachineConfigOption QueryConfigOption(ManagedObjectReference _this, string key, ManagedObjectReference host)
        {
            return (VirtualMachineConfigOption)VimInventory.Copy(Session().Get(_this, "configOption"));
        }

        public ConfigTarget QueryConfigTarget(ManagedObjectReference _this, ManagedObjectReference host)
        {
            return (ConfigTarget)VimInventory.Copy(Session().Get(_this, "configTarget"));
        }

        public VirtualMachineConfigOptionDescriptor[] QueryConfigOptionDescriptor(ManagedObjectReference _this)
        {
            return (VirtualMachineConfigOptionDescriptor[])VimInventory.Copy(Session().Get(_this, "configOptionDescriptor"));
        }

        public ManagedObjectReference CreateVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host)
        {
            return Task("CreateVM_Task", _this, server =>
                server.Objects("VirtualMachine").Any(vm => Equals(server.Get(vm, "name"), config.name) && server.Get(vm, "parent") is ManagedObjectReference folder && folder.Value == _this.Value)
                    ? (object)new DuplicateName { name = config.name }
                    : server.CreateVirtualMachine(_this, pool, (VirtualMachineConfigSpec)VimInventory.Copy(config)));
        }

        public ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host)
        {
            return Task("RegisterVM_Task", _this, server => !server.Files.ContainsKey(VimInventory.NormalizePath(path))
                ? (object)new FileNotFound { file = path }
                : server.CreateVirtualMachine(_this, pool, new VirtualMachineConfigSpec { name = name, files = new VirtualMachineFileInfo { vmPathName = path } }));
        }

        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec)
        {
            return Task("ReconfigVM_Task", _this, server => server.Reconfigure(_this, (VirtualMachineConfigSpec)VimInventory.Copy(spec)));
        }

        public ManagedObjectReference Rename_Task(ManagedObjectReference _this, string newName)
        {
            return Task("Rename_Task", _this, server =>
            {
                server.Set(_this, "name", newName);
                if (server.Get(_this, "config") is VirtualMachineConfigInfo config)
                {
                    config.name = newName;
                }

                return null;
            });
        }

        public ManagedObjectReference Destroy_Task(ManagedObjectReference _this)
        {
            return Task("Destroy_Task", _this, server =>
            {
                foreach (ManagedObjectReference host in server.Objects("HostSystem"))
                {
                    server.Set(host, "vm", ((ManagedObjectReference[])server.Get(host, "vm")).Where(vm => vm.Value != _this.Value).ToArray());
                }

                server.Remove(_this);
                return null;
            });
        }

        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            return Task("PowerOnVM_Task", _this, server => SetPowerState(server, _this, VirtualMachinePowerState.poweredOn));
        }

        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
        {
            return Task("PowerOffVM_Task", _this, server => SetPowerState(server, _this, VirtualMachinePowerState.poweredOff));
        }

        /// <summary>
        /// The real call only asks the guest OS to shut down and returns without waiting for it.
        /// This stub sets the VM to poweredOff before returning.
        /// </summary>
        public void ShutdownGuest(ManagedObjectReference _this)
        {
            VimInventory server = Session();
            Record(server, "ShutdownGuest", _this);
            if (SetPowerState(server, _this, VirtualMachinePowerState.poweredOff) is MethodFault fault)
            {
                throw Fault(fault, "The attempted operation cannot be performed in the current state (Powered off).");
            }
        }

        /// <summary>
        /// The memory flag is ignored, whereas the real call also captures the VM's memory state
        /// when it is true.
        /// </summary>
        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            return Task("CreateSnapshot_Task", _this, server => CreateSnapshot(server, _this, name, description, quiesce));
        }

        public ManagedObjectReference CreateSnapshotEx_Task(ManagedObjectReference _this, string name, string description, bool memory, VirtualMachineGuestQuiesceSpec quiesceSpec)
        {
            return Task("CreateSnapshotEx_Task", _this, server => CreateSnapshot(server, _this, name, description, quiesceSpec != null));
        }

        /// <summary>
        /// suppressPowerOn is ignored and the VM's power state is left unchanged, whereas a real
        /// revert restores the power state recorded in the snapshot.
        /// </summary>
        public ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn, bool suppressPowerOnSpecified)
        {
            return Task("RevertToSnapshot_Task", _this, server =>
            {
                var vm = (ManagedObjectReference)server.Get(_this, "vm");
                ((VirtualMachineSnapshotInfo)server.Get(vm, "snapshot")).currentSnapshot = _this;
                server.RevertDisks(vm, _this);
                return null;
            });
        }

        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, bool consolidateSpecified)
        {
            return Task("RemoveSnapshot_Task", _this, server =>
            {
                var vm = (ManagedObjectReference)server.Get(_this, "vm");
                var info = (VirtualMachineSnapshotInfo)server.Get(vm, "snapshot");
                info.rootSnapshotList = RemoveNode(info.rootSnapshotList, _this.Value, null, info, removeChildren);
                server.Remove(_this);
                server.Set(vm, "snapshot", info.rootSnapshotList.Length == 0 ? null : info);
                if (info.rootSnapshotList.Length == 0)
                {
                    server.ConsolidateDisks(vm);
                }

                return null;
            });
        }

        public ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool consolidate, bool consolidateSpecified)
        {
            return Task("RemoveAllSnapshots_Task", _this, server =>
            {
                server.Set(_this, "snapshot", null);
                server.ConsolidateDisks(_this);
                return null;
            });
        }

        public ManagedObjectReference ConsolidateVMDisks_Task(ManagedObjectReference _this)
        {
            return Task("ConsolidateVMDisks_Task", _this, server =>
            {
                ((VirtualMachineSummary)server.Get(_this, "summary")).runtime.consolidationNeeded = false;
                return null;
            });
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            VimInventory server = Session();
            Record(server, "QueryChangedDiskAreas", _this);
            return server.ChangedAreas.TryGetValue(_this.Value + ":" + deviceKey, out DiskChangeInfo info)
                ? (DiskChangeInfo)VimInventory.Copy(info)
                : new DiskChangeInfo { startOffset = startOffset, changedArea = new DiskChangeExtent[0] };
        }

        /// <summary>
        /// The real call refreshes the VM's storage information; here nothing changes and the call
        /// is only logged.
        /// </summary>
        public void RefreshStorageInfo(ManagedObjectReference _this)
        {
            Record(Session(), "RefreshStorageInfo", _this);
        }

        /// <summary>The files (not folders) directly in the folder whose names match one of the patterns.</summary>
        public ManagedObjectReference SearchDatastore_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            return Task("SearchDatastore_Task", _this, server =>
            {
                string folder = VimInventory.NormalizePath(datastorePath);
                folder = folder.EndsWith("/", StringComparison.Ordinal) || folder.EndsWith("] ", StringComparison.Ordinal) ? folder : folder + "/";
                RegexOptions options = searchSpec.searchCaseInsensitiveSpecified && searchSpec.searchCaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None;
                Regex[] patterns = (searchSpec.matchPattern ?? new[] { "*" })
                    .Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", options)).ToArray();
                FileInfo[] files = server.Files
                    .Where(f => f.Key.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && f.Key.Length > folder.Length && f.Key.IndexOf('/', folder.Length) < 0)
                    .Where(f => patterns.Any(p => p.IsMatch(f.Key.Substring(folder.Length))))
                    .Select(f => new FileInfo { path = f.Key.Substring(folder.Length), fileSize = f.Value, fileSizeSpecified = searchSpec.details != null && searchSpec.details.fileSize })
                    .ToArray();
                return new HostDatastoreBrowserSearchResults
                {
                    datastore = (ManagedObjectReference)server.Get(_this, "datastore"),
                    folderPath = datastorePath,
                    file = files.Length == 0 ? null : files
                };
            });
        }

        public void DeleteFile(ManagedObjectReference _this, string datastorePath)
        {
            VimInventory server = Session();
            Record(server, "DeleteFile", _this);
            if (!server.Files.Remove(VimInventory.NormalizePath(datastorePath)))
            {
                throw Fault(new FileNotFound { file = datastorePath }, "File " + datastorePath + " was not found");
            }
        }

        /// <summary>
        /// createParentDirectories is ignored, so the folder is made even when its parent is
        /// missing. The real call fails in that case unless parent creation is requested.
        /// </summary>
        public void MakeDirectory(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, bool createParentDirectories, bool createParentDirectoriesSpecified)
        {
            VimInventory server = Session();
            Record(server, "MakeDirectory", _this);
            string folder = VimInventory.NormalizePath(name).TrimEnd('/') + "/";
            if (server.Files.ContainsKey(folder))
            {
                throw Fault(new FileAlreadyExists { file = name }, "Cannot complete the operation because the file or folder " + name + " already exists");
            }

            server.Files[folder] = 0;
        }

        public ManagedObjectReference FindByIp(ManagedObjectReference _this, ManagedObjectReference datacenter, string ip, bool vmSearch)
        {
            VimInventory server = Session();
            return server.Objects(vmSearch ? "VirtualMachine" : "HostSystem").FirstOrDefault(o =>
                server.Get(o, "guest") is GuestInfo guest && (guest.ipAddress == ip || (guest.net ?? new GuestNicInfo[0]).Any(n => n.ipAddress != null && n.ipAddress.Contains(ip))));
        }

        public void AnswerVM(ManagedObjectReference _this, string questionId, string answerChoice)
        {
            VimInventory server = Session();
            Record(server, "AnswerVM " + questionId + "=" + answerChoice, _this);
            ((VirtualMachineSummary)server.Get(_this, "summary")).runtime.question = null;
        }

        private static void Record(VimInventory server, string call, ManagedObjectReference target)
        {
            lock (server.SyncRoot)
            {
                server.Calls.Add(call + " " + target?.Value);
            }
        }

        private static object SetPowerState(VimInventory server, ManagedObjectReference vm, VirtualMachinePowerState state)
        {
            VirtualMachineRuntimeInfo runtime = ((VirtualMachineSummary)server.Get(vm, "summary")).runtime;
            if (runtime.powerState == state)
            {
                return new InvalidPowerState { existingState = state, requestedState = state, requestedStateSpecified = true };
            }

            runtime.powerState = state;
            return null;
        }

        private static object CreateSnapshot(VimInventory server, ManagedObjectReference vm, string name, string description, bool quiesced)
        {
            ManagedObjectReference snapshot = server.Add("VirtualMachineSnapshot", null, null, name);
            server.Set(snapshot, "vm", vm);
            server.Set(snapshot, "config", VimInventory.Copy(server.Get(vm, "config")));
            var node = new VirtualMachineSnapshotTree { snapshot = snapshot, vm = vm, name = name, description = description, quiesced = quiesced, createTime = DateTime.UtcNow };
            var info = (VirtualMachineSnapshotInfo)server.Get(vm, "snapshot") ?? new VirtualMachineSnapshotInfo { rootSnapshotList = new VirtualMachineSnapshotTree[0] };
            VirtualMachineSnapshotTree current = info.currentSnapshot == null ? null : FindNode(info.rootSnapshotList, info.currentSnapshot.Value);
            if (current == null)
            {
                info.rootSnapshotList = info.rootSnapshotList.Concat(new[] { node }).ToArray();
            }
            else
            {
                current.childSnapshotList = (current.childSnapshotList ?? new VirtualMachineSnapshotTree[0]).Concat(new[] { node }).ToArray();
            }

            info.currentSnapshot = snapshot;
            server.Set(vm, "snapshot", info);
            server.AddDeltaDisks(vm);
            return snapshot;
        }

        private static VirtualMachineSnapshotTree FindNode(IEnumerable<VirtualMachineSnapshotTree> nodes, string id)
        {
            foreach (VirtualMachineSnapshotTree node in nodes ?? new VirtualMachineSnapshotTree[0])
            {
                VirtualMachineSnapshotTree found = node.snapshot.Value == id ? node : FindNode(node.childSnapshotList, id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The list without the snapshot; its children take its place unless they go too.</summary>
        private static VirtualMachineSnapshotTree[] RemoveNode(VirtualMachineSnapshotTree[] nodes, string id, VirtualMachineSnapshotTree parent, VirtualMachineSnapshotInfo info, bool removeChildren)
        {
            var result = new List<VirtualMachineSnapshotTree>();
            foreach (VirtualMachineSnapshotTree node in nodes ?? new VirtualMachineSnapshotTree[0])
            {
                if (node.snapshot.Value != id)
                {
                    node.childSnapshotList = RemoveNode(node.childSnapshotList, id, node, info, removeChildren);
                    result.Add(node);
                    continue;
                }

                if (info.currentSnapshot != null && info.currentSnapshot.Value == id)
                {
                    info.currentSnapshot = parent?.snapshot;
                }

                if (!removeChildren)
                {
                    result.AddRange(node.childSnapshotList ?? new VirtualMachineSnapshotTree[0]);
                }
            }

            return result.ToArray();
        }

        private static SoapException Fault(MethodFault fault, string message)
        {
            const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
            var document = new XmlDocument();
            XmlElement detail = document.CreateElement("detail");
            XmlElement element = document.CreateElement(fault.GetType().Name + "Fault", "urn:vim25");
            element.SetAttribute("type", XsiNamespace, fault.GetType().Name);
            detail.AppendChild(element);
            return new SoapException(message, SoapException.ServerFaultCode, null, detail);
        }

        /// <summary>Runs the task's work at once; a MethodFault it returns ends the task in error.</summary>
        private ManagedObjectReference Task(string method, ManagedObjectReference target, Func<VimInventory, object> work)
        {
            VimInventory server = Session();
            lock (server.SyncRoot)
            {
                server.Calls.Add(method + " " + target.Value);
                if (server.FailNextTask.TryGetValue(method, out MethodFault fault))
                {
                    server.FailNextTask.Remove(method);
                }

                object result = fault == null ? work(server) : null;
                fault = fault ?? result as MethodFault;
                ManagedObjectReference task = server.Add("Task", null, null, null);
                server.Set(task, "info", new TaskInfo
                {
                    key = task.Value,
                    task = task,
                    name = method,
                    descriptionId = "VirtualMachine." + method,
                    entity = target,
                    state = fault == null ? TaskInfoState.success : TaskInfoState.error,
                    error = fault == null ? null : new LocalizedMethodFault { fault = fault, localizedMessage = fault.GetType().Name },
                    result = fault == null ? result : null,
                    progress = 100,
                    progressSpecified = true
                });
                return task;
            }
        }

        private VimInventory Server()
        {
            string host = new Uri(Url).Authority;
            return VimInventory.Find(host) ?? throw new WebException("The remote name could not be resolved: '" + host + "'", WebExceptionStatus.NameResolutionFailure);
        }

        private VimInventory Session()
        {
            VimInventory server = Server();
            if (!server.IsSession(CookieContainer?.GetCookies(new Uri(Url))[SessionCookie]?.Value))
            {
                throw Fault(new NotAuthenticated(), "The session is not authenticated.");
            }

            return server;
        }
    }
}
