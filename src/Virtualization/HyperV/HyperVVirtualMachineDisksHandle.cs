/*
 * Holds a set of virtual disks keyed by name and hands them out by name. Disposing it disposes
 * each disk, removes it from the dictionary and then passes this handle to the optional callback;
 * this happens once only.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVVirtualMachineDisksHandle : IVirtualMachineDisksHandle
    {
        private readonly IDictionary<string, IVirtualDisk> _virtualDisks;
        private readonly Action<IVirtualMachineDisksHandle> _disposeCallback;
        private bool _disposed;

        public HyperVVirtualMachineDisksHandle(IDictionary<string, IVirtualDisk> virtualDisks, Action<IVirtualMachineDisksHandle> disposeCallback)
        {
            _virtualDisks = virtualDisks;
            _disposeCallback = disposeCallback;
        }

        public IVirtualDisk GetDisk(string name)
        {
            // An unknown name raises ArgumentException with a localized message instead of
            // returning null.
            if (_virtualDisks.ContainsKey(name))
            {
                return _virtualDisks[name];
            }
            throw new ArgumentException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DiskHasNotBeenFound, name));
        }

        public void ReplaceDisk(string name, IVirtualDisk newDisk)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    // Looping over a copy lets entries be removed from the caller's dictionary
                    // inside the loop without invalidating the enumerator.
                    var virtualDisksCopy = new Dictionary<string, IVirtualDisk>(_virtualDisks);
                    foreach (var virtualDisk in virtualDisksCopy)
                    {
                        virtualDisk.Value.Dispose();
                        _virtualDisks.Remove(virtualDisk.Key);
                    }
                    if (_disposeCallback != null)
                    {
                        // Runs only after every disk has been disposed and removed.
                        _disposeCallback(this);
                    }
                    
                    // Set last, so if a disk's Dispose throws, a later Dispose call retries the
                    // disks still left in the dictionary.
                    _disposed = true;
                }
            }
        }
    }
}
