/*
 * GetEnumerator is redeclared with new, so foreach yields a ManagementObjectEnumerator instead of
 * ICollection's untyped IEnumerator.
 */
using System;
using System.Collections;
using System.Management;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Owns a WMI result collection.
    /// </summary>
    public interface IManagementObjectWrapperCollection : ICollection, IDisposable
    {
        void CopyTo(ManagementBaseObject[] objectCollection, int index);

        new ManagementObjectCollection.ManagementObjectEnumerator GetEnumerator();
    }
}
