using System;
using System.Collections.Generic;
using System.Management;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// A WMI session on one host and namespace: queries, method calls and object creation, with
    /// failures turned into <see cref="WmiException"/>.
    /// </summary>
    public interface IWmi
    {
        string HostName { get; }

        string UserName { get; }

        string Password { get; }

        bool IsLocalhost { get; }

        ManagementScope Scope { get; }

        bool Reconnect();

        bool Connect();

        object InvokeObject(string className, string methodName, IDictionary<string, object> parameters);

        ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters);

        object InvokeObject(string className, string methodName, params object[] invokeParameters);

        void InvokeMethod(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters);

        ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName);

        ManagementObject FindManagementObject(string className);

        ManagementClass CreateManagementClass(string className, IDictionary<string, object> parameters);

        ManagementObject CreateManagementClassInstance(string className);

        void FillInvocationParameters(ManagementBaseObject invokeParameters, IDictionary<string, object> parameters);

        /// <summary>
        /// Calls a static method of the class; output parameters are written back into
        /// <paramref name="invokeParameters"/>.
        /// </summary>
        object Invoke(string className, string methodName, params object[] invokeParameters);

        object Invoke(string className, string methodName, IDictionary<string, object> invokeParameters);

        object InvokeInstance(string className, string methodName, params object[] invokeParameters);

        object InvokeInstance(string className, string methodName, IDictionary<string, object> invokeParameters);

        ManagementObject GetManagementObject(string path);

        /// <summary>
        /// Maps each result row through <paramref name="initializeFunc"/>.
        /// </summary>
        IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementBaseObject, T> initializeFunc, bool logException = true);

        /// <summary>
        /// Hands the first result row, if any, to <paramref name="initializeFunc"/>.
        /// </summary>
        void ExecuteQuery(string query, Action<ManagementBaseObject> initializeFunc, bool logException = true);

        void ExecuteQuery(string query, Action<ManagementObjectCollection> action, bool logException = true);

        IEnumerable<ManagementObject> ExecuteQuery(string query, bool logException = true);

        int CountObjects(string query, bool logException = true);

        bool IsAnyObject(string query, bool logException = true);

        string GetText(ManagementObject managementObject, TextFormat textFormat = TextFormat.CimDtd20);

        ManagementObject GetResourceAllocationSettingDataDefault(ushort resourceType, string resourceSubtype, string otherResourceType = null);

        void WaitJobToComplete(ManagementObject job);
    }
}
