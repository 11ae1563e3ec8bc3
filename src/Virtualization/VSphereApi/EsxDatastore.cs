/*
 * Holds a vSphere datastore's capacity, free space, type, accessibility, maintenance state and
 * browser reference. These are filled in property by property through `SetProperty`.
 * `FileSystemType` maps the stored type string to an enum, and `GetSummary` exposes only id, name
 * and accessibility.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Replay.Common.Contracts.Virtualization.ESXi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "VMware term")]
    public class EsxDatastore : EsxObjectBase, IEsxDatastore
    {
        public EsxDatastore(ManagedObjectReference mor)
            : base(mor)
        {

        }

        public ulong FreeSpace { get; set; }
        public ulong MaxFileSize { get; set; }
        public ulong Capacity { get; set; }
        public string DiskType { get; set; }

        public EsxDatastoreFileSystemType FileSystemType
        {
            get
            {
                var fsType = EsxDatastoreFileSystemType.Unknown;

                // Matching is case-insensitive, so "vmfs" and "Vmfs" both give `Vmfs`, and any
                // other string gives `Unknown`. `DiskType` must have been set through
                // "summary.type" first, since it is dereferenced here.
                switch (DiskType.ToUpperInvariant())
                {
                    case "VMFS":
                        fsType = EsxDatastoreFileSystemType.Vmfs;
                        break;

                    case "NFS":
                        fsType = EsxDatastoreFileSystemType.Nfs;
                        break;

                    case "CIFS":
                        fsType = EsxDatastoreFileSystemType.Cifs;
                        break;
                }
                return fsType;
            }
        }

        public bool IsAccessible { get; set; }
        public DataStoreMaintenanceMode MaintenanceMode { get; set; }
        public ManagedObjectReference DatastoreBrowser { get; private set; }

        public EsxDatastoreSummary GetSummary()
        {
            return new EsxDatastoreSummary
            {
                Id = Id,
                Name = Name,
                IsAccessible = IsAccessible,
            };
        }

        internal override void SetProperty(string name, object value)
        {
            // The base call runs first for every name, so shared properties are handled before the
            // datastore-specific cases below.
            base.SetProperty(name, value);

            switch (name)
            {
                case "summary.freeSpace":
                    // Sizes are converted through their string form with invariant culture, so any
                    // boxed numeric type is accepted. A negative or non-numeric value makes
                    // `Convert` throw.
                    FreeSpace = System.Convert.ToUInt64(value.ToString(), CultureInfo.InvariantCulture);
                    return;

                case "info.maxFileSize":
                    MaxFileSize = Convert.ToUInt64(value.ToString(), CultureInfo.InvariantCulture);
                    return;

                case "summary.capacity":
                    Capacity = Convert.ToUInt64(value.ToString(), CultureInfo.InvariantCulture);
                    return;

                case "summary.type":
                    DiskType = value.ToString();
                    return;

                case "summary.accessible":
                    // `Convert.ToBoolean` on a string accepts only "True" or "False", ignoring
                    // case and surrounding whitespace; any other text throws `FormatException`.
                    IsAccessible = Convert.ToBoolean(value.ToString(), CultureInfo.InvariantCulture);
                    return;

                case "summary.name":
                    Name = value.ToString();
                    return;

                case "browser":
                    DatastoreBrowser = value as ManagedObjectReference;
                    return;

                // A null maintenance mode is treated as `Normal`. Otherwise the text is parsed
                // case-insensitively as an enum name, and an unknown name throws
                // `ArgumentException`.
                case "summary.maintenanceMode":
                    if (value == null)
                    {
                        MaintenanceMode = DataStoreMaintenanceMode.Normal;
                    }
                    else
                    {
                        MaintenanceMode = (DataStoreMaintenanceMode)System.Enum.Parse(typeof(DataStoreMaintenanceMode), value.ToString(), true);
                    }
                    break;
            }
        }
    }
}
