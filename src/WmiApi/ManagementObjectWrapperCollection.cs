/*
 * Wraps a System.Management ManagementObjectCollection behind IManagementObjectWrapperCollection
 * and forwards count, synchronization members, copying and enumeration to it. Enumeration yields
 * the raw ManagementBaseObject items, not ManagementObjectWrapper instances. Disposal follows the
 * standard dispose pattern, guarded by a flag so that it runs only once.
 */
using Replay.Common.Contracts.WmiApi;
using System;
using System.Collections;
using System.Management;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.WmiApi
{
    [SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "As designed")]
    public sealed class ManagementObjectWrapperCollection : IManagementObjectWrapperCollection
    {
        private ManagementObjectCollection _managementObjectCollection;
        /// <summary>
        /// Makes the second and later Dispose calls no-ops.
        /// </summary>
        private bool _isDisposed = false;

        public ManagementObjectWrapperCollection(ManagementObjectCollection managementObjectCollection)
        {
            _managementObjectCollection = managementObjectCollection;
        }

        #region IManagementObjectWrapperCollection Members

        public int Count
        {
            get { return _managementObjectCollection.Count; }
        }

        public bool IsSynchronized
        {
            get { return _managementObjectCollection.IsSynchronized; }
        }

        public object SyncRoot
        {
            get { return _managementObjectCollection.SyncRoot; }
        }

        public void CopyTo(Array array, int index)
        {
            _managementObjectCollection.CopyTo(array, index);
        }

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            _managementObjectCollection.CopyTo(objectCollection, index);
        }

        /// <summary>
        /// This strongly typed enumerator lets foreach bind to it directly, and the non-generic
        /// IEnumerable version below routes to the same method.
        /// </summary>
        public ManagementObjectCollection.ManagementObjectEnumerator GetEnumerator()
        {
            return _managementObjectCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Passes false so finalization only clears the field and the flag.
        /// </summary>
        ~ManagementObjectWrapperCollection()
        {
            Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose of function resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of function resources
        /// </summary>
        /// <param name="disposing">the user triggered the dispose, rather than the garbage collector</param>
        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // The collection is disposed only from an explicit Dispose.
                if (disposing && _managementObjectCollection != null)
                {
                    _managementObjectCollection.Dispose();
                }
                // Nulled on both paths, so later forwarding members have no collection to reach.
                _managementObjectCollection = null;
                _isDisposed = true;
            }
        }

        #endregion
    }
}
