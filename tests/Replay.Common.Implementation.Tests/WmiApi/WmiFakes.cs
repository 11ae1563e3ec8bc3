using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Common.Implementation.Tests.WmiApi
{
    /// <summary>
    /// A WMI session with no Windows behind it: queries return the rows <see cref="Rows"/> gives
    /// for their text, method calls return what <see cref="OnInvoke"/> gives for "Class.Method"
    /// (or "ObjectPath.Method"), and every query and call is recorded in <see cref="Calls"/>.
    /// </summary>
    internal sealed class FakeWmi : IWmi
    {
        /// <summary>
        /// This list is shared by reference with FakeWmiServices, so all recorded steps appear in
        /// the order they happened.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// The default gives null, which Query turns into an empty collection, so an unconfigured
        /// query returns no rows.
        /// </summary>
        public Func<string, IEnumerable> Rows = query => null;
        /// <summary>
        /// The default returns 0u, which the tests treat as success; tests replace it with nonzero
        /// codes such as 2u, 9u or 22u to force errors.
        /// </summary>
        public Func<string, object[], object> OnInvoke = (call, args) => 0u;

        /// <summary>
        /// WmiSessionTests expects a wrapper to report this default host name through the session.
        /// </summary>
        public string HostName { get; set; } = "srv01";
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsLocalhost => false;
        public ManagementScope Scope => null;

        /// <summary>
        /// initializeFunc is ignored, and rows are cast straight to T, so a test must supply
        /// objects of type T. ToList forces the cast at call time, so a wrong row type throws at
        /// once rather than later.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementBaseObject, T> initializeFunc, bool logException = true)
            => Query(query).Cast<T>().ToList();
        /// <summary>
        /// The rows for this overload must be ManagementObject instances, or the cast throws.
        /// </summary>
        public IEnumerable<ManagementObject> ExecuteQuery(string query, bool logException = true)
            => Query(query).Cast<ManagementObject>().ToList();
        /// <summary>
        /// The callback overloads run and record the query, and let exceptions from Rows escape,
        /// but they never call the callback.
        /// </summary>
        public void ExecuteQuery(string query, Action<ManagementBaseObject> initializeFunc, bool logException = true) => Query(query);
        public void ExecuteQuery(string query, Action<ManagementObjectCollection> action, bool logException = true) => Query(query);
        /// <summary>
        /// IsAnyObject goes through CountObjects, so it records one query and sees any configured
        /// rows.
        /// </summary>
        public int CountObjects(string query, bool logException = true) => Query(query).Cast<object>().Count();
        public bool IsAnyObject(string query, bool logException = true) => CountObjects(query) > 0;

        /// <summary>
        /// The key is the class name and the method name joined by a dot; a caller that passes an
        /// object path as the class name produces keys such as Win32_Share.Name='ReplayTmp'.Delete.
        /// </summary>
        public object Invoke(string className, string methodName, params object[] invokeParameters) => Call(className + "." + methodName, invokeParameters);
        /// <summary>
        /// The dictionary is passed as the only element of the argument array, so OnInvoke finds it
        /// at args[0].
        /// </summary>
        public object Invoke(string className, string methodName, IDictionary<string, object> invokeParameters) => Call(className + "." + methodName, new object[] { invokeParameters });
        public object InvokeObject(string className, string methodName, params object[] invokeParameters) => Call(className + "." + methodName, invokeParameters);
        /// <summary>
        /// Returns null for every class name.
        /// </summary>
        public ManagementClass CreateManagementClass(string className, IDictionary<string, object> parameters) => null;

        /// <summary>
        /// The query is recorded before Rows runs, so an attempt that throws still appears in
        /// Calls.
        /// </summary>
        private IEnumerable Query(string query)
        {
            Calls.Add(query);
            return Rows(query) ?? new object[0];
        }

        /// <summary>
        /// The argument array is passed on unchanged, so OnInvoke can write into it to act as an
        /// out parameter, as the process test does at index 3.
        /// </summary>
        private object Call(string call, object[] args)
        {
            Calls.Add(call);
            return OnInvoke(call, args);
        }

        /// <summary>
        /// These members throw, so a code path that reaches them fails the test instead of passing
        /// silently.
        /// </summary>
        public bool Reconnect() => throw new NotSupportedException();
        public bool Connect() => throw new NotSupportedException();
        public object InvokeObject(string className, string methodName, IDictionary<string, object> parameters) => throw new NotSupportedException();
        public ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters) => throw new NotSupportedException();
        public void InvokeMethod(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters) => throw new NotSupportedException();
        public ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName) => throw new NotSupportedException();
        public ManagementObject FindManagementObject(string className) => throw new NotSupportedException();
        public ManagementObject CreateManagementClassInstance(string className) => throw new NotSupportedException();
        public void FillInvocationParameters(ManagementBaseObject invokeParameters, IDictionary<string, object> parameters) => throw new NotSupportedException();
        public object InvokeInstance(string className, string methodName, params object[] invokeParameters) => throw new NotSupportedException();
        public object InvokeInstance(string className, string methodName, IDictionary<string, object> invokeParameters) => throw new NotSupportedException();
        public ManagementObject GetManagementObject(string path) => throw new NotSupportedException();
        public string GetText(ManagementObject managementObject, TextFormat textFormat = TextFormat.CimDtd20) => throw new NotSupportedException();
        public ManagementObject GetResourceAllocationSettingDataDefault(ushort resourceType, string resourceSubtype, string otherResourceType) => throw new NotSupportedException();
        public void WaitJobToComplete(ManagementObject job) => throw new NotSupportedException();
    }

    /// <summary>
    /// Hands out one session and records which overload was asked for, with its arguments.
    /// </summary>
    internal sealed class FakeWmiFactory : IWmiFactory
    {
        /// <summary>
        /// Each entry holds the overload's recorded arguments joined with "|", with enums and
        /// booleans in their ToString form, for example "Default" or "True".
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        private readonly IWmi _wmi;

        public FakeWmiFactory(IWmi wmi)
        {
            _wmi = wmi;
        }

        public IWmi Create(string rootPath, AuthenticationLevel authenticationLevel) => Record(rootPath, authenticationLevel);
        /// <summary>
        /// None of the overloads records the password.
        /// </summary>
        public IWmi Create(string remoteHost, string userName, string password, bool logExceptions = true) => Record(remoteHost, userName, logExceptions);
        public IWmi Create(string remoteHost, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken) => Record(remoteHost, userName, timeoutInMilliseconds);
        public IWmi Create(string remoteHost, string userName, string password, string rootPath, AuthenticationLevel authenticationLevel) => Record(remoteHost, userName, rootPath, authenticationLevel);
        /// <summary>
        /// The parameterless overload records an empty entry.
        /// </summary>
        public IWmi Create() => Record();

        /// <summary>
        /// Every overload returns the same session, so all wrappers built through this factory read
        /// from and write to one FakeWmi.
        /// </summary>
        private IWmi Record(params object[] args)
        {
            Calls.Add(string.Join("|", args));
            return _wmi;
        }
    }

    /// <summary>
    /// Remote processes and the share copy, recorded into the session's call list: CreateFolder
    /// answers process id 42 and the copy answers the file's name.
    /// </summary>
    internal sealed class FakeWmiServices : IWmiServices
    {
        private readonly List<string> _calls;

        public FakeWmiServices(FakeWmi wmi)
        {
            // This keeps the session's list itself rather than a copy.
            _calls = wmi.Calls;
        }

        /// <summary>
        /// Returns process id 42, so the tests can expect a "wait 42" entry right after the folder
        /// is created.
        /// </summary>
        public uint CreateFolder(string path, string folderName)
        {
            _calls.Add("md " + path + " " + folderName);
            return 42;
        }

        /// <summary>
        /// Reports success no matter which process id or cancellation token it is given.
        /// </summary>
        public bool WaitProcess(uint processId, CancellationToken cancellationToken)
        {
            _calls.Add("wait " + processId);
            return true;
        }

        /// <summary>
        /// Records the UNC target and returns only the file name, without any folder.
        /// </summary>
        public string CopyFileToTempLocation(string filePath, string shareName, string hostName, string userName, string password)
        {
            _calls.Add("copy " + filePath + " to \\\\" + hostName + "\\" + shareName);
            return System.IO.Path.GetFileName(filePath);
        }

        /// <summary>
        /// Service and process members outside the faked set throw, the same as in FakeWmi.
        /// </summary>
        public void DeleteService(string serviceName, bool withRetries = false) => throw new NotSupportedException();
        public void StartService(string serviceName, bool withRetries = false) => throw new NotSupportedException();
        public void StopService(string serviceName, bool withRetries = false) => throw new NotSupportedException();
        public void RestartService(string serviceName, bool withRetries = false) => throw new NotSupportedException();
        public void CreateService(string serviceName, string displayName, string pathName, bool withRetries = false) => throw new NotSupportedException();
        public bool IsServiceExist(string serviceName) => throw new NotSupportedException();
        public ServiceInfo GetServiceInfo(string serviceName) => throw new NotSupportedException();
        public IEnumerable<ServiceInfo> GetServiceInfos(IEnumerable<string> serviceNames) => throw new NotSupportedException();
        public uint CreateProcess(string commandLine, string currentDirectory = null) => throw new NotSupportedException();
        public uint CreateProcess(string commandLine, string[] dataToNotLog, string currentDirectory = null) => throw new NotSupportedException();
        public void TerminateProcess(uint processId) => throw new NotSupportedException();
        public uint GetProcessForPath(string processExePath) => throw new NotSupportedException();
        public uint RemoveFolder(string path, string folderName, bool withFiles, bool withShares = false) => throw new NotSupportedException();
        public ProcessInfo GetProcessInfo(uint processId) => throw new NotSupportedException();
        public IEnumerable<ProcessInfo> GetProcessInfos(IEnumerable<string> processNames) => throw new NotSupportedException();
        public ProcessInfo GetProcessInfo(string processName) => throw new NotSupportedException();
        public int CreateProcessAndWaitForExit(string commandLine, string[] dataToNotLog, CancellationToken cancellationToken, string startFolder = null) => throw new NotSupportedException();
        public int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string startFolder = null) => throw new NotSupportedException();
    }
}
