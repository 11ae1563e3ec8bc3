/*
 * Wraps a VDS provider and, only for software providers, builds one pack wrapper per pack that
 * passes two filters: at least one disk of the fixed-disk device type, and at least one online
 * disk. A pack whose name cannot be read, or that fails a filter, is disposed at once because no
 * wrapper will own it. Accepted packs are handed to VdsPack wrappers, which dispose them. Any
 * other kind of provider gets an empty pack list. Dispose releases the pack wrappers and then the
 * provider, but not the service object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Microsoft.Storage.Vds;

using Replay.Logging;

#nullable enable

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Disk = Microsoft.Storage.Vds.Disk;

    public class VdsProvider : IVdsProvider
    {
        // value of FILE_DEVICE_DISK
        private const uint FILE_DEVICE_DISK = 0x00000007;
        private readonly Service _service;
        /// <summary>
        /// Set to null by Dispose; Name must not be read after that.
        /// </summary>
        private Provider? _provider;
        private readonly List<IVdsPack> _packs = new List<IVdsPack>();

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public VdsProvider(Service service, Provider provider)
        {
            _service = service;
            _provider = provider;
            BuildPacksList();
        }

        ~VdsProvider()
        {
            Dispose(false);
        }

        public string Name
        {
            get
            {
                return _provider!.Name;
            }
        }

        public ICollection<IVdsPack> Packs
        {
            get
            {
                // A read-only view of the live list, which stays empty for providers that are not
                // software providers.
                return _packs.AsReadOnly();
            }
        }

        /// <summary>
        /// Gives subclasses the service object this provider was created with.
        /// </summary>
        protected Service Service
        {
            get
            {
                return _service;
            }
        }

        protected Provider? Provider
        {
            get
            {
                return _provider;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal static bool IsFixedDiskPack(Pack pack)
        {
            using Collection<Disk> diskCollection = pack.Disks;
            // Any() stops at the first disk whose device type matches.
            return diskCollection.Cast<Disk>().Any(disk => disk.DeviceType == FILE_DEVICE_DISK);
        }

        internal static bool IsPackDiskOnline(Pack pack)
        {
            using Collection<Disk> diskCollection = pack.Disks;
            // Checked separately from the fixed-disk test, so a pack with an offline fixed disk
            // and an online non-fixed disk passes both filters.
            return diskCollection.Cast<Disk>().Any(disk => disk.Status == DiskStatus.Online);
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "disposing",
             Justification = "Use Dispose pattern")]
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Pack wrappers are disposed before the provider they came from.
                Clear();

                if (_provider != null)
                {
                    _provider.Dispose();
                    _provider = null;
                }
            }
        }

        private void Clear()
        {
            _packs.ForEach((IVdsPack pack) =>
                {
                    if (pack is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                });
            _packs.Clear();
        }

        private void BuildPacksList()
        {
            if (!(_provider is SoftwareProvider))
            {
                // This type of provider doesn't know about physical disks - can't use this
                _logger.Debug("VDS provider '{0}' is not a software provider, so it will be ignored", _provider!.Name);
                return;
            }
            SoftwareProvider softwareProvider = (SoftwareProvider)_provider;

            // Runs only after the type check, so for other providers the list stays as it was
            // constructed, empty.
            Clear();
            foreach (Pack pack in softwareProvider.Packs)
            {
                string packName;
                try
                {
                    // Reading the name works as a probe: a VdsException here drops the pack before
                    // the disk checks run.
                    packName = pack.Name;
                }
                catch (VdsException e)
                {
                    _logger.WarnException(e, "Pack initialization failed, it will be skipped");
                    // Disposed here because no wrapper was created to own it.
                    pack.Dispose();
                    continue;
                }

                if (!IsFixedDiskPack(pack))
                {
                    _logger.Trace("Pack '{0}' does not contain any fixed disks, so it will be excluded", packName);
                    pack.Dispose();
                    continue;
                }

                if (!IsPackDiskOnline(pack))
                {
                    _logger.Trace("Pack '{0}' does not contain any online disks, so it will be excluded", packName);
                    pack.Dispose();
                    continue;
                }

                // From here the VdsPack owns the pack and disposes it in its own Dispose.
                _packs.Add(new VdsPack(pack));
            }
        }
    }
}
