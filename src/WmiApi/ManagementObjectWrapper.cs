/*
 * Wraps a System.Management ManagementObject behind IManagementObjectWrapper and forwards property
 * access, text formatting, related-object queries and ToString to the held object. Related-object
 * queries come back wrapped in a new ManagementObjectWrapperCollection. GetSafeValueOrDefault
 * turns any read or cast failure into a logged default value. Disposal follows the standard
 * pattern, and only an explicit Dispose disposes the wrapped object.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;

namespace Replay.Common.Implementation.WmiApi
{
    public sealed class ManagementObjectWrapper : IManagementObjectWrapper
    {
        /// <summary>
        /// Not readonly because Dispose sets it to null.
        /// </summary>
        private ManagementObject _managementObject;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public ManagementObjectWrapper(ManagementObject managementObject)
        {
            _managementObject = managementObject;
        }

        /// <summary>
        /// Passes false so finalization only drops the reference and never touches the wrapped
        /// object.
        /// </summary>
        ~ManagementObjectWrapper()
        {
            Dispose(false);
        }

        public ManagementObject ManagementObject
        {
            get { return _managementObject; }
        }

        #region IManagementObjectWrapper Members
        public object this[string propertyName]
        {
            set
            {
                _managementObject[propertyName] = value;
            }
            get
            {
                return _managementObject[propertyName];
            }

        }

        public string GetText(TextFormat format)
        {
            return _managementObject.GetText(format);
        }

        /// <summary>
        /// The wrapped object is disposed only when disposing is true, meaning the call came from
        /// the public Dispose. A repeated call finds the field null and only assigns null again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && _managementObject != null)
            {
                _managementObject.Dispose();
            }
            _managementObject = null;
        }

        /// <summary>
        /// The returned wrapper holds the new ManagementObjectCollection and disposes it when it is
        /// disposed.
        /// </summary>
        public IManagementObjectWrapperCollection GetRelated(string relatedClass)
        {
            ManagementObjectCollection relatedCollection = _managementObject.GetRelated(relatedClass);
            return new ManagementObjectWrapperCollection(relatedCollection);
        }

        public IManagementObjectWrapperCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {

            ManagementObjectCollection relatedCollection = _managementObject.GetRelated(relatedClass, relationshipClass, relationshipQualifier, relatedQualifier, relatedRole, thisRole, classDefinitionsOnly, options);
            return new ManagementObjectWrapperCollection(relatedCollection);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must be without throw")]
        public T GetSafeValueOrDefault<T>(string propName)
        {
            try
            {
                // This is an unboxing cast, so T must match the stored type exactly. For example,
                // a UInt32 property requested as int fails here.
                return (T)ManagementObject[propName];
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Failed to convert '{0}'", propName);
            }
            // Reached when the property lookup or the cast throws, giving null for reference types
            // and 0 for numbers.
            return default(T);
        }

        public override string ToString()
        {
            return _managementObject.ToString();
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // The wrapped object has already been released, so the finalizer no longer needs to
            // run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
