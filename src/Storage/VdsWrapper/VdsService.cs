/*
 * Holds the connection to the VDS service, which is loaded lazily on first use, and turns its
 * providers into wrapper objects on each Refresh. Refresh re-queries the service at most once a
 * minute unless forced, doing so under the write lock. It then wraps every provider whose name can
 * be read, and every unallocated disk, as new objects on each call. Lock returns a handle that
 * holds the upgradeable read lock of the same ReaderWriterLockSlim. Because only one thread can
 * hold that mode at a time, Lock callers run one after another, and a refresh on another thread
 * has to wait for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Storage.Vds;

using Replay.Logging;

#nullable enable

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public class VdsService : IVdsServiceInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline",
            Justification = "This isn't a static field initializer")]
        static VdsService()
        {
            // Runs once, before the first instance or static member is used, so the library flag
            // is set before any service is loaded.
            Microsoft.Storage.Vds.Globals.IsMockVdsAvailable = false;
        }

        public VdsService()
        {
            // Recursion support lets a thread that already holds this lock call Lock again, or
            // enter the write lock in Refresh.
            _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            // Only creates the Lazy; the service itself is not loaded until it is first accessed.
            CreateVdsService();
        }

        ~VdsService()
        {
            Dispose(false);
        }

        /// <summary>
        /// A Refresh without force that comes sooner than this after the last one does not re-query
        /// the service.
        /// </summary>
        private static readonly TimeSpan MinInterval = new TimeSpan(0, 1, 0);

        private Lazy<Service>? _vdsService;

        private ReaderWriterLockSlim? _lock;

        /// <summary>
        /// MinValue guarantees that the first Refresh always re-queries the service.
        /// </summary>
        private DateTime _lastRefreshTime = DateTime.MinValue;

        public Service ActualVdsService
        {
            // The first read of Value loads the service and blocks until it is ready. Lazy caches
            // a load failure and rethrows it on every later read.
            get { return _vdsService!.Value; }
        }

        public string? Version
        {
            get
            {
                return _vdsService!.Value.Version;
            }
        }

        public ICollection<IVdsProvider> Refresh(bool force, out ICollection<IVdsDisk>? disksWithoutPack)
        {
            ICollection<IVdsProvider>? result = InitializeVdsProviders(force);

            // additionally add all disks without packs
            disksWithoutPack = new List<IVdsDisk>();
            // A VdsDisk constructor that throws here ends Refresh with that exception; the disk is
            // not skipped.
            foreach (Microsoft.Storage.Vds.Disk disk in _vdsService!.Value.UnallocatedDisks)
            {
                _logger.Trace("Adding unallocated disk {0} to collection", disk.Name);
                disksWithoutPack.Add(new VdsDisk(disk));
            }

            return result;
        }

        public char FindNextUnusedDriveLetter(char startDriveLetter)
        {
            try
            {
                // The count passed is the distance from the start letter to 'Z', so 'D' gives 22.
                // The first entry the service reports as unused is returned.
                DriveLetterProperties[] info = ActualVdsService.QueryDriveLetters(startDriveLetter, (uint)(ushort)('Z' - startDriveLetter));
                for (int i = 0; i < info.Length; ++i)
                {
                    if (info[i].Used == 0)
                    {
                        return info[i].Letter;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the query or in the loop is rewrapped through VdsErrors.
                throw VdsErrors.CreateVdsException(e);
            }

            // Reached only when the query succeeded but no returned letter is free.
            throw new InvalidOperationException(StorageLocalization.NoDriveLettersAvailable);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IDisposable Lock()
        {
            // The returned handle must be disposed on the thread that created it.
            return new LockWrapper(this);
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "WaitForServiceReady",
             Justification = "Not a typo")]
        private static Service InitializeVdsService()
        {
            _logger.Debug("Loading VDS service");

            Service? serviceInstance = null;
            try
            {
                // The loader is disposed once the service has been obtained; the service instance
                // itself is returned.
                using var serviceLoader = new ServiceLoader();
                serviceInstance = serviceLoader.LoadService(null);
                // Blocks until the service reports ready. A failure is wrapped and, because this
                // runs inside the Lazy, cached.
                serviceInstance.WaitForServiceReady();
            }
            catch (Exception e)
            {
                throw VdsErrors.CreateVdsException(e);
            }
            _logger.Debug("WaitForServiceReady returned; Version={0}, Flags={1}", serviceInstance.Version, serviceInstance.Flags);

            return serviceInstance;
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "providerName",
             Justification = "Project will not build")]
        private List<IVdsProvider> InitializeVdsProviders(bool force)
        {
            DateTime now = DateTime.UtcNow;
            // For example, a call without force 40 seconds after the last refresh skips the
            // re-query and wraps the current provider list.
            if (force || ((now - _lastRefreshTime) > MinInterval))
            {
                _logger.Trace("Refreshing VDS service ('force' = {0})", force);
                try
                {
                    // The write lock keeps out any other thread holding the upgradeable lock from
                    // Lock while the service re-queries.
                    _lock!.EnterWriteLock();
                    _vdsService!.Value.Refresh();
                    // Updated only when the service's Refresh returned without throwing.
                    _lastRefreshTime = now;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }

            var result = new List<IVdsProvider>();
            foreach (Provider provider in _vdsService!.Value.Providers)
            {
                string providerName;
                try
                {
                    // Reading the name probes the provider: on a COMException it is logged,
                    // disposed and skipped.
                    providerName = provider.Name;
                }
                catch (COMException e)
                {
                    _logger.WarnException(e, "Vds provider initialization failed, it will be skipped");
                    provider.Dispose();
                    continue;
                }

                if (provider is SoftwareProvider softwareProvider)
                {
                    try
                    {
                        // The last argument is true when the provider does not have the Dynamic
                        // flag.
                        result.Add(new VdsSoftwareProvider(_vdsService!.Value, softwareProvider, (provider.Flags & ProviderFlags.Dynamic) == 0));
                    }
                    catch (VdsException)
                    {
                        // The provider is released before the exception propagates out of Refresh.
                        provider.Dispose();
                        throw;
                    }
                }
                else
                {
                    // Non-software providers still get a wrapper, but its pack list stays empty.
                    result.Add(new VdsProvider(_vdsService!.Value, provider));
                }
            }

            return result;
        }

        private void CreateVdsService()
        {
            // ExecutionAndPublication runs the loader at most once, even when several threads
            // reach the service at the same time.
            _vdsService = new Lazy<Service>(InitializeVdsService, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the lock is released here; this class never disposes the loaded service
                // object.
                if (_lock != null)
                {
                    _lock.Dispose();
                    _lock = null;
                }
            }
        }

        /// <summary>
        /// Holds the service's upgradeable read lock from construction until Dispose.
        /// </summary>
        private sealed class LockWrapper : IDisposable
        {
            /// <summary>
            /// ReaderWriterLockSlim must be exited on the thread that entered it, so that thread is
            /// recorded here.
            /// </summary>
            private readonly int _threadId;
            private VdsService? _service;
            private long _dispose;

            public LockWrapper(VdsService service)
            {
                _service = service;
                _service._lock!.EnterUpgradeableReadLock();

                _threadId = Thread.CurrentThread.ManagedThreadId;
            }

            ~LockWrapper()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            [SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses", Justification = "we don't have exception here")]
            [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "disposing",
                 Justification = "Dispose pattern")]
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Only the first Dispose call gets past this check; later calls return without
                    // touching the lock.
                    if (Interlocked.CompareExchange(ref _dispose, 1, 0) == 0)
                    {
                        if (_service != null)
                        {
                            if (_threadId == Thread.CurrentThread.ManagedThreadId)
                            {
                                _service._lock!.ExitUpgradeableReadLock();
                            }
                            else
                            {
                                throw new InvalidOperationException(GetType().Name + " is being disposed in different thread which it's entered");
                            }

                            _service = null;
                        }
                    }
                }
                else
                {
                    // Reaching the finalizer means the handle was never disposed. The lock could
                    // not be exited from the finalizer thread anyway, so this only logs.
                    _logger.Warn("We are in finalizer, which is incorrect. Let's start searching a leak!");
                }
            }
        }
    }
}
