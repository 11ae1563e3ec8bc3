/*
 * Builds a throwaway vSphere inventory for tests and hands out objects that point into it. The
 * constructor registers the inventory under a localhost key, fills it with one datacenter, host,
 * pool and datastore, and keeps their references. Connect opens a server against the same host and
 * port through a factory built from mocks. Location and Disk shape request objects from those
 * references. Dispose works in reverse: it stops and releases the connected server, unregisters
 * the key and deletes the inventory's file folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.ServiceHost.Contracts.Services;
using VimApi;

namespace Replay.Common.Implementation.Tests.VSphere
{
    /// <summary>
    /// An in-memory ESXi host or vCenter at localhost:port (a free port nothing answers on): one
    /// datacenter "DC1", host "esx01.lab.local" (10.0.0.5) with its root pool, datastore "ds1" (a folder
    /// in a new temp folder, deleted with the lab).
    /// </summary>
    internal sealed class VSphereLab : IDisposable
    {
        /// <summary>
        /// One gibibyte, 1 &lt;&lt; 30 = 1,073,741,824 bytes, so 100 * GiB is 107,374,182,400.
        /// </summary>
        public const long GiB = 1L << 30;

        public VSphereLab(bool isVcenter = false)
        {
            // Binding to port 0 makes the system pick an unused port; the listener is stopped at
            // once, so the port is held only while it is read.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Inventory = new VimInventory(isVcenter);
            // The key uses the same Port that Connect dials and Dispose unregisters, so all three
            // must stay in step.
            VimInventory.Register("localhost:" + Port, Inventory);
            Datacenter = Inventory.AddDatacenter("DC1");
            Host = Inventory.AddHost(Datacenter, "esx01.lab.local", "10.0.0.5");
            // AddHost does not return the compute resource, so it is read back as the host's
            // "parent" property, and its root pool as the compute resource's "resourcePool".
            ComputeResource = (ManagedObjectReference)Inventory.Get(Host, "parent");
            Pool = (ManagedObjectReference)Inventory.Get(ComputeResource, "resourcePool");
            // The datastore gets two sizes, 100 GiB and 50 GiB, and is linked to Host.
            Datastore = Inventory.AddDatastore(Datacenter, "ds1", 100 * GiB, 50 * GiB, Host);
        }

        public int Port { get; }

        public VimInventory Inventory { get; }

        public ManagedObjectReference Datacenter { get; }

        public ManagedObjectReference Host { get; }

        public ManagedObjectReference ComputeResource { get; }

        public ManagedObjectReference Pool { get; }

        public ManagedObjectReference Datastore { get; }

        /// <summary>
        /// Holds the server from the latest Connect, which Dispose stops and releases.
        /// </summary>
        public IEsxServerInternal Server { get; private set; }

        /// <summary>
        /// This is static so a test can build a factory without a lab. The services mock hands out
        /// the given shutdown token, and that one object feeds both connection factories. The
        /// settings mock returns a default EsxConnectionConfiguration.
        /// </summary>
        public static IEsxServerFactory Factory(CancellationToken shutdown = default(CancellationToken))
        {
            var services = new Mock<IServicesContainer>();
            services.Setup(s => s.ShutdownCancellationToken).Returns(shutdown);
            var settings = new Mock<IEsxConnectionConfigurationService>();
            settings.Setup(s => s.ReadConfiguration()).Returns(new EsxConnectionConfiguration());
            return new EsxServerFactory(new VimServiceFactory(), new EsxConnectionFactory(services.Object), services.Object,
                new PbmConnectionFactory(services.Object), settings.Object);
        }

        /// <summary>A server connected as root and refreshed.</summary>
        public IEsxServerInternal Connect()
        {
            // Server is stored before Connect runs, so Dispose releases it even if Connect or
            // Refresh throws.
            Server = Factory().Create();
            Server.Connect("localhost", Port, "root", "password");
            Server.Refresh();
            return Server;
        }

        public EsxVirtualMachineLocation Location(string name)
        {
            // Each id is the Value of a reference kept by the constructor, so the location names
            // the lab's own objects.
            return new EsxVirtualMachineLocation
            {
                Name = name,
                DatacenterId = Datacenter.Value,
                ComputeResourceId = ComputeResource.Value,
                ResourcePoolId = Pool.Value,
                DatastoreId = Datastore.Value
            };
        }

        public static VirtualDisk Disk(int key, int controllerKey, int unit, string file)
        {
            // Capacity is fixed at 1024 KB, and the backing's uuid ends with the key, so disks
            // built with different keys get different uuids.
            return new VirtualDisk
            {
                key = key,
                controllerKey = controllerKey,
                unitNumber = unit,
                capacityInKB = 1024,
                backing = new VirtualDiskFlatVer2BackingInfo { fileName = file, diskMode = "persistent", uuid = "6000C29" + key }
            };
        }

        public void Dispose()
        {
            if (Server != null)
            {
                // The server is stopped and released before the inventory's key is removed.
                Server.StopUpdating();
                Server.Dispose();
            }

            VimInventory.Unregister("localhost:" + Port);
            // The folder is deleted with everything in it, and only if it exists.
            if (Directory.Exists(Inventory.Files.Folder))
            {
                Directory.Delete(Inventory.Files.Folder, true);
            }
        }
    }
}
