/*
 * Disposing the wrapper is how the held ManagementObject is released. GetRelated results are
 * IManagementObjectWrapperCollection objects, which are disposable in their own right and need
 * disposing apart from the wrapper.
 */
using System;
using System.Management;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Owns one WMI object: property access, text form and related objects.
    /// </summary>
    public interface IManagementObjectWrapper : IDisposable
    {
        ManagementObject ManagementObject { get; }

        object this[string propertyName] { get; set; }

        string GetText(TextFormat format);

        IManagementObjectWrapperCollection GetRelated(string relatedClass);

        /// <summary>
        /// This overload maps to the full parameter set of ManagementObject.GetRelated.
        /// </summary>
        IManagementObjectWrapperCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options);

        T GetSafeValueOrDefault<T>(string propName);
    }
}
