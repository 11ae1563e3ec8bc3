/*
 * Runs WMI queries and method calls through System.Management against the local machine or a named
 * remote host, and turns every failure it catches into a WmiException carrying localized
 * diagnostic text. The constructors resolve the host, credentials and namespace into a
 * ManagementScope kept in _scope, and Reconnect replaces it with a new one. Most public operations
 * wrap their work in ExecuteFunctionAndReconnectIfNeeded, whose callbacks connect on first use
 * through CheckScopeConnection and which, on a few COM error codes, waits, rebuilds the scope and
 * runs the callback again. ProcessException chooses the message from the exception type, its COM
 * or WMI status code and whether the host is local, and appends the query and namespace when a
 * query is known. Operations that return WMI objects hand them to the caller to dispose, while
 * intermediate classes, searchers and collections are disposed inside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// One instance is bound to one host, one namespace and one set of credentials for its whole
    /// life, and only the scope object itself is swapped by Reconnect.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is wmi")]
    public class Wmi : IWmi
    {
        /// <summary>
        /// Inserted into the ProviderLoadFailure message built by GetExceptionMessageByErrorCode.
        /// </summary>
        private const string TroubleshootingLink = "https://support.example/kb?k=WMI%2BTroubleshooting";
        /// <summary>
        /// Milliseconds the retry loop waits on the cancellation token's wait handle before it
        /// reconnects, so a cancelled token cuts the wait short.
        /// </summary>
        private const int DelayTimeToReconnect = 1000;

        /// <summary>
        /// Pulls the class name that follows "from" out of a WQL query for the not-found messages,
        /// for example "select Name from Win32_Service where State = 'x'" yields Win32_Service.
        /// Matching ignores case, so "FROM" works too.
        /// </summary>
        private static readonly Regex QueryMatch =
            new Regex(@"from\s+(?<class_name>[A-z0-9_]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Static and shared by every instance, so log output from all hosts goes to one logger.
        /// </summary>
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Computed once in the constructor from HostName and read by CreateScope,
        /// GetConnectionOptions, the message choice in ProcessException and the retry loop.
        /// </summary>
        private readonly bool _isLocalhost;
        private readonly string _rootPath;
        private readonly AuthenticationLevel _authenticationLevel;
        /// <summary>
        /// Upper bound in seconds on retrying a remote "RPC server unavailable" error; 0, set by
        /// every constructor except the timeout one, turns that retry off.
        /// </summary>
        private readonly int _timeoutInSeconds;
        /// <summary>
        /// Observed only between retries in ExecuteFunctionAndReconnectIfNeeded, never inside a
        /// running WMI call or in WaitJobToComplete.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Replaced by Reconnect, so code must read the field at each use rather than keep its own
        /// copy of the scope.
        /// </summary>
        private ManagementScope _scope;

        /// <summary>
        /// Local machine, \root\cimv2 namespace, no credentials, failures logged at error level.
        /// </summary>
        public Wmi()
            : this(null, null, null, true)
        {
        }

        /// <summary>
        /// Local machine with a chosen namespace and authentication level; logExceptions takes its
        /// default of true.
        /// </summary>
        public Wmi(string rootPath, AuthenticationLevel authenticationLevel)
            : this(null, null, null, rootPath, authenticationLevel)
        {
        }

        /// <summary>
        /// A null or blank remoteHost means the local machine, because the main constructor
        /// replaces it with the machine name.
        /// </summary>
        public Wmi(string remoteHost, string userName, string password, bool logExceptions = true)
            : this(remoteHost, userName, password, @"\root\cimv2", AuthenticationLevel.Default, logExceptions)
        {
        }

        /// <summary>
        /// The chained constructor first sets the timeout to 0 and the token to None; these two
        /// assignments run after it and overwrite them. With timeoutInSeconds 30, a remote host
        /// that keeps answering "RPC server unavailable" is retried for about 30 seconds.
        /// </summary>
        public Wmi(string remoteHost, string userName, string password, int timeoutInSeconds, CancellationToken cancellationToken, bool logExceptions = true)
            : this(remoteHost, userName, password, @"\root\cimv2", AuthenticationLevel.Default, logExceptions)
        {
            _timeoutInSeconds = timeoutInSeconds;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The order of assignments matters: HostName, UserName, Password and _isLocalhost must be
        /// set before CreateScope, because CreateScope and GetConnectionOptions read them to choose
        /// between a local path and a remote path with credentials.
        /// </summary>
        public Wmi(string remoteHost, string userName, string password, string rootPath, AuthenticationLevel authenticationLevel, bool logExceptions = true)
        {
            // After this HostName is never blank, so the blank-host branch in CreateScope cannot
            // be reached through the constructors.
            HostName = string.IsNullOrWhiteSpace(remoteHost) ? System.Environment.MachineName : remoteHost;
            _timeoutInSeconds = 0;
            _cancellationToken = CancellationToken.None;
            _rootPath = rootPath;
            _authenticationLevel = authenticationLevel;
            UserName = userName;
            Password = password;
            _logExceptions = logExceptions;
            _isLocalhost = NetworkHelper.IsLocalHostStatic(HostName);
            // Only builds the scope; no connection is made until Connect or the first wrapped
            // operation calls CheckScopeConnection.
            _scope = CreateScope(_rootPath, _authenticationLevel);
        }

        /// <summary>
        /// The initializer is overwritten by every constructor, which all pass through the main one
        /// and assign logExceptions.
        /// </summary>
        private readonly bool _logExceptions = true;

        public string HostName { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public bool IsLocalhost => _isLocalhost;

        /// <summary>
        /// Returns whichever scope is current, so after Reconnect it is a different object from one
        /// read earlier.
        /// </summary>
        public ManagementScope Scope => _scope;

        /// <summary>
        /// Gets the error message for remote rpc is not running.
        /// </summary>
        /// <value>
        /// The error message for remote rpc is not running.
        /// </value>
        private string RpcIsNotRunningOnRemoteHost
        {
            get
            {
                // The format parameter is filled with HostName here, so the text can be shown
                // directly; ProcessException chooses this one only for a non-local host.
                return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.CannotConnectToRemoteMachine, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.TheRemoteComputerBlockedByFirewall
                    + System.Environment.NewLine
                    + WmiApiLocalization.HostNameOrIpWrongOrRemouteCompOff
                    + System.Environment.NewLine
                    + WmiApiLocalization.RPCNotRunOnRemoteComp;
            }
        }

        /// <summary>
        /// Gets the error message for local rpc is not running.
        /// </summary>
        /// <value>
        /// The error message for local rpc is not running.
        /// </value>
        private static string RpcIsNotRunningOnLocalHost
        {
            get
            {
                // Contains no host name because it is used only when the target is the local
                // machine.
                return WmiApiLocalization.RPCServiceNotRunOnLocalMachine
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.RPCServiceIsDown2
                    + System.Environment.NewLine
                    + WmiApiLocalization.RPCServiceFailedAfterInit;
            }
        }

        /// <summary>
        /// Gets the error message for remote rpc failed.
        /// </summary>
        /// <value>
        /// The error message for remote rpc failed.
        /// </value>
        private string RpcFailedOnRemoteHost
        {
            get
            {
                return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.RemoteProcedureCallFailed, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.TheRemoteComputerBlockedByFirewall
                    + System.Environment.NewLine
                    + WmiApiLocalization.HostNameOrIpWrongOrRemouteCompOff
                    + System.Environment.NewLine
                    + WmiApiLocalization.TheRemoteProcedureCall;
            }
        }

        /// <summary>
        /// Gets the error message for local rpc failed.
        /// </summary>
        /// <value>
        /// The error message for local rpc failed.
        /// </value>
        private static string RpcFailedOnLocalHost
        {
            get
            {
                return WmiApiLocalization.LocalProcedureCallFailed
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.RPCServiceFailedToInit
                    + System.Environment.NewLine + WmiApiLocalization.WinManagementInstrServiceFailedToInit
                    + System.Environment.NewLine + WmiApiLocalization.WinManagementInstrProviderIsntRegCorrect;
            }
        }

        /// <summary>
        /// Gets the error message for disconnection RPC.
        /// </summary>
        /// <value>
        /// The error message for disconnection RPC.
        /// </value>
        private string RpcDisconnected
        {
            get
            {
                // HostName is already formatted in here, and ProcessException formats this text
                // once more with no arguments.
                return WmiApiLocalization.RPCDisconnected
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.RemoteProcedureCallFailed, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.RPCNotEnoughStorageAvailable
                    + System.Environment.NewLine;
            }
        }

        /// <summary>
        /// Gets the access denied on local machine.
        /// </summary>
        /// <value>
        /// The access denied on local host.
        /// </value>
        private static string AccessDeniedOnLocalHost
        {
            get
            {
                return WmiApiLocalization.CantObtainAccessToSpecWMIData
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.UserDoesntHaveAccessToWMIData
                    + System.Environment.NewLine
                    + WmiApiLocalization.WinManagementInstrProviderIsntRegCorrect;
            }
        }

        /// <summary>
        /// Gets the access denied on remote machine.
        /// </summary>
        /// <value>
        /// The access denied on remote machine.
        /// </value>
        private string AccessDeniedOnRemoteHost
        {
            get
            {
                return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.CannotObtainAccessToRemoteMachine, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.UserNameOrPasswordIncorrect
                    + System.Environment.NewLine
                    + WmiApiLocalization.SpecUserDoesntHaveAdminPrevilOnRemoteMachine
                    + System.Environment.NewLine
                    + WmiApiLocalization.SpecUserDoesntHaveAccessOnMachineViaWMI;
            }
        }

        /// <summary>
        /// Gets the error message for WMI service is not running.
        /// </summary>
        /// <value>
        /// The error message for WMI service is not running.
        /// </value>
        private string WmiServiceIsNotRunning
        {
            get
            {
                return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WMIServiceIsntStarted, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.TheWindowsManagement
                    + System.Environment.NewLine
                    + WmiApiLocalization.WMIServiceDisable
                    + System.Environment.NewLine
                    + WmiApiLocalization.WinManagementInstrServiceFailedToInit;
            }
        }

        /// <summary>
        /// Gets the error message for not found WMI class.
        /// </summary>
        /// <value>
        /// The error message for not found WMI class.
        /// </value>
        private static string WmiClassNotFound
        {
            get
            {
                // Used as a format string by GetExceptionMessageByErrorCode, which passes the
                // class name as its argument.
                return WmiApiLocalization.SpecifiedWmiClassNotFound
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.WNIProviderIsntCorrectRegistration
                    + System.Environment.NewLine
                    + WmiApiLocalization.UserDoesntHavePermissionToAccessWMIData
                    + System.Environment.NewLine
                    + WmiApiLocalization.WMIProviderBlockedByLocalDomainSecurPolitics;
            }
        }

        /// <summary>
        /// Gets the error message for not found WMI class or method.
        /// </summary>
        /// <value>
        /// The error message for not found WMI class or method.
        /// </value>
        private static string WmiClassOrMethodNotFound
        {
            get
            {
                // Used as a format string with the class name and the method name as arguments.
                return WmiApiLocalization.WMIClassOrMethodNotFound
                       + System.Environment.NewLine
                       + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                       + System.Environment.NewLine
                       + WmiApiLocalization.WNIProviderIsntCorrectRegistration
                       + System.Environment.NewLine
                       + WmiApiLocalization.UserDoesntHavePermissionToAccessWMIData
                       + System.Environment.NewLine
                       + WmiApiLocalization.WMIProviderBlockedByLocalDomainSecurPolitics;
            }
        }

        /// <summary>
        /// Message for a not-found error on a query with no class or method given;
        /// GetExceptionMessageByErrorCode formats it with the class name taken from the query's
        /// "from" clause.
        /// </summary>
        private static string WmiClassOrPropertiesNotFound
        {
            get
            {
                return WmiApiLocalization.WMIClassOrPropertiesNotFound
                       + System.Environment.NewLine
                       + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                       + System.Environment.NewLine
                       + WmiApiLocalization.WNIProviderIsntCorrectRegistration
                       + System.Environment.NewLine
                       + WmiApiLocalization.UserDoesntHavePermissionToAccessWMIData
                       + System.Environment.NewLine
                       + WmiApiLocalization.WMIProviderBlockedByLocalDomainSecurPolitics;
            }
        }

        /// <summary>
        /// Gets the error message for not found WMI class.
        /// </summary>
        /// <value>
        /// The error message for not found WMI class.
        /// </value>
        private string WmiClassNotFoundOnMachine
        {
            get
            {
                // Host name is formatted in here; used when a query fails with not found and no
                // class name can be read from it.
                return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WmiClassNotFound, HostName)
                    + System.Environment.NewLine
                    + WmiApiLocalization.ErrorCouldBeCausedByOneOfFollowing
                    + System.Environment.NewLine
                    + WmiApiLocalization.WNIProviderIsntCorrectRegistration
                    + System.Environment.NewLine
                    + WmiApiLocalization.UserDoesntHavePermissionToAccessWMIData
                    + System.Environment.NewLine
                    + WmiApiLocalization.WMIProviderBlockedByLocalDomainSecurPolitics;
            }
        }

        /// <summary>
        /// Builds a new scope from the stored namespace, authentication level and credentials, then
        /// connects it. Called by the retry loop after RPC failures so the next attempt does not
        /// reuse the broken connection.
        /// </summary>
        public bool Reconnect()
        {
            _scope = CreateScope(_rootPath, _authenticationLevel);
            return Connect();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        public bool Connect()
        {
            try
            {
                _scope.Connect();
                return _scope.IsConnected;
            }
            catch (Exception ex)
            {
                // ProcessException only builds the exception; the throw here is what ends the
                // call.
                throw ProcessException(ex, _logExceptions);
            }
        }

        /// <summary>
        /// Binds a ManagementObject to className used as a path, calls methodName on it with the
        /// named parameters and disposes the object afterwards whether or not the call succeeds.
        /// Errors carry className and methodName, so not-found messages name both.
        /// </summary>
        public object InvokeObject(string className, string methodName, IDictionary<string, object> parameters)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementObject managementObject = null;
                    try
                    {
                        CheckScopeConnection();
                        managementObject = new ManagementObject(_scope, new ManagementPath(className), null);
                        return managementObject.Invoke(methodName, parameters);
                    }
                    finally
                    {
                        if (managementObject != null)
                        {
                            managementObject.Dispose();
                        }
                    }
                },
                className,
                methodName,
                logException: false);
        }

        /// <summary>
        /// Calls a method on an object the caller already holds; if the output has a non-empty Job
        /// path, it blocks until that job ends through WaitWmiCallToComplete. The caller owns and
        /// must dispose the returned output object, and a failed job surfaces as a WmiException
        /// from the retry wrapper.
        /// </summary>
        public ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    ManagementBaseObject result = managementObject.InvokeMethod(methodName, invokeParameters, null);
                    WaitWmiCallToComplete(result);
                    return result;
                },
                className: null,
                methodName: methodName,
                logException: false);
        }

        /// <summary>
        /// Treats ReturnValue 0 and 4096 as success; any other value raises a ManagementException
        /// whose text holds the method name and the code's localized name. That exception is thrown
        /// outside the retry wrapper, so it is not turned into a WmiException. The unboxing cast
        /// needs ReturnValue to be a uint.
        /// </summary>
        public void InvokeMethod(ManagementObject managementObject, string methodName, ManagementBaseObject invokeParameters)
        {
            using (ManagementBaseObject result = InvokeObject(managementObject, methodName, invokeParameters))
            {
                // The using block disposes the output object on success and on the throw below.
                var returnValue = (uint)result["ReturnValue"];
                if (returnValue != 0
                    && returnValue != 4096)
                {
                    string message = string.Format(Thread.CurrentThread.CurrentCulture, WmiApiLocalization.WMIMethodCallFailed, methodName,
                        ((WmiDefinitions.ReturnCode)returnValue).ToLocalizedString());
                    throw new ManagementException(message);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        public ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName)
        {
            // Returns the input-parameter object for methodName, which callers fill with
            // FillInvocationParameters and pass to InvokeObject or InvokeMethod; the caller
            // disposes it.
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    return managementObject.GetMethodParameters(methodName);
                },
                className: null,
                methodName: methodName,
                logException: false);
        }

        /// <summary>
        /// Returns the first object the class query yields, or null if it yields none, and disposes
        /// every other object as it enumerates. For className Win32_OperatingSystem the query is
        /// "select * from Win32_OperatingSystem". className is inserted as is, so it must be a
        /// valid WQL class name.
        /// </summary>
        public ManagementObject FindManagementObject(string className)
        {
            string queryString = string.Format(CultureInfo.InvariantCulture, "select * from {0}", className);
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    ManagementObject managementObject = null;
                    var query = new ObjectQuery(queryString);
                    using (var searcher = new ManagementObjectSearcher(_scope, query))
                    {
                        using (ManagementObjectCollection objects = searcher.Get())
                        {
                            foreach (ManagementBaseObject queryObj in objects)
                            {
                                // Keeps only the first object; it is not disposed here because it
                                // becomes the return value.
                                if (managementObject == null)
                                {
                                    managementObject = (ManagementObject)queryObj;
                                }
                                else
                                {
                                    queryObj.Dispose();
                                }
                            }
                        }
                    }

                    return managementObject;
                },
                className,
                methodName: null,
                query: queryString,
                logException: false);
        }

        /// <summary>
        /// Returns a ManagementClass with the given properties set; the caller must dispose it. An
        /// empty dictionary gives a class with no properties changed.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's ok.")]
        public ManagementClass CreateManagementClass(string className, IDictionary<string, object> parameters)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    return CreateManagementClassInternal(className, parameters);
                }, className, null, logException: false);
        }

        /// <summary>
        /// Creates the class through CreateManagementClass, which has its own retry loop nested
        /// inside this one, and makes a new instance from it. The class is disposed in the finally
        /// block while the returned instance belongs to the caller.
        /// </summary>
        public ManagementObject CreateManagementClassInstance(string className)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementClass vhdSettingDataClass = null;
                    try
                    {
                        vhdSettingDataClass = CreateManagementClass(className, new Dictionary<string, object>());
                        ManagementObject vhdSettingDataInstance = vhdSettingDataClass.CreateInstance();
                        return vhdSettingDataInstance;
                    }
                    finally
                    {
                        if (vhdSettingDataClass != null)
                        {
                            vhdSettingDataClass.Dispose();
                        }
                    }
                },
                false);
        }

        /// <summary>
        /// Fills the invocation parameters.
        /// </summary>
        /// <param name="invokeParameters">The invoke parameters.</param>
        /// <param name="parameters">The parameters.</param>
        public void FillInvocationParameters(ManagementBaseObject invokeParameters, IDictionary<string, object> parameters)
        {
            // Copies each value into invokeParameters by type: a ManagementObject becomes its
            // CimDtd20 text, string and uint arrays go in unchanged, a ManagementObjectCollection
            // becomes a string array of each object's WmiDtd20 text, and anything else becomes its
            // ToString text. A null value is skipped, so that parameter keeps what it already
            // held. For example an int 5 is stored as "5".
            ExecuteActionAndReconnectIfNeeded(
                () =>
                {
                    foreach (var parameter in parameters)
                    {
                        string value;
                        var objectsArray = parameter.Value as string[];
                        var uint32Array = parameter.Value as uint[];
                        var managementObject = parameter.Value as ManagementObject;
                        var col = parameter.Value as ManagementObjectCollection;
                        if (managementObject != null)
                        {
                            value = managementObject.GetText(TextFormat.CimDtd20);
                            invokeParameters[parameter.Key] = value;
                        }
                        else if (objectsArray != null)
                        {
                            invokeParameters[parameter.Key] = objectsArray;
                        }
                        else if (uint32Array != null)
                        {
                            invokeParameters[parameter.Key] = uint32Array;
                        }
                        else if (col != null)
                        {
                            // Sized from the collection's Count and filled in enumeration order,
                            // so index j matches the order the collection yields.
                            var objectsArr = new string[col.Count];
                            int j = 0;
                            foreach (ManagementBaseObject queryObj in col)
                            {
                                objectsArr[j] = queryObj.GetText(TextFormat.WmiDtd20);
                                j++;
                            }

                            invokeParameters[parameter.Key] = objectsArr;
                        }
                        else if (parameter.Value != null)
                        {
                            value = parameter.Value.ToString();
                            invokeParameters[parameter.Key] = value;
                        }
                    }
                });
        }

        /// <summary>
        /// Invokes the specified WMI class method.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="invokeParameters">The invoke parameters.</param>
        /// <returns>Resulting object of invoking a WMI method.</returns>
        public object Invoke(string className, string methodName, params object[] invokeParameters)
        {
            // Calls a static method on the class itself through a ManagementClass and disposes the
            // class after the call, also when it throws.
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementClass cl = null;
                    try
                    {
                        CheckScopeConnection();
                        cl = new ManagementClass(_scope, new ManagementPath(className), null);
                        return cl.Invoke(methodName, invokeParameters);
                    }
                    finally
                    {
                        if (cl != null)
                        {
                            cl.Dispose();
                        }
                    }
                },
                className,
                methodName,
                logException: false);
        }

        /// <summary>
        /// Invokes the instance.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="invokeParameters">The invoke parameters.</param>
        public object InvokeInstance(string className, string methodName, params object[] invokeParameters)
        {
            // Runs the method on the first instance of the class only and returns null when the
            // class has no instances. InvokeInstanceInternal wraps the whole params array as a
            // single element of a new object array.
            return
                ExecuteFunctionAndReconnectIfNeeded(
                    () => InvokeInstanceInternal(className, methodName, invokeParameters),
                    className,
                    methodName,
                    logException: false);
        }

        /// <summary>
        /// Invokes the instance.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="invokeParameters">The invoke parameters.</param>
        public object InvokeInstance(string className, string methodName,
            IDictionary<string, object> invokeParameters)
        {
            // Same as the params overload, but the dictionary is the single element passed to the
            // first instance's method.
            return
                ExecuteFunctionAndReconnectIfNeeded(
                    () => InvokeInstanceInternal(className, methodName, invokeParameters),
                    className,
                    methodName,
                    logException: false);
        }

        /// <summary>
        /// Same as the dictionary overload of InvokeObject but with positional arguments; the
        /// object bound from className is disposed after the call.
        /// </summary>
        public object InvokeObject(string className, string methodName, params object[] invokeParameters)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementObject obj = null;
                    try
                    {
                        CheckScopeConnection();
                        obj = new ManagementObject(_scope, new ManagementPath(className), null);
                        return obj.Invoke(methodName, invokeParameters);
                    }
                    finally
                    {
                        if (obj != null)
                        {
                            obj.Dispose();
                        }
                    }
                },
                className,
                methodName,
                logException: false);
        }

        /// <summary>
        /// Binds a ManagementObject to path in the current scope; the caller disposes it. No class
        /// or method context is given, so error messages stay generic.
        /// </summary>
        public ManagementObject GetManagementObject(string path)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    return new ManagementObject(_scope, new ManagementPath(path), null);
                }, false);
        }

        /// <summary>
        /// Invokes the specified WMI class method.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="invokeParameters">The invoke parameters.</param>
        /// <returns>Resulting object of invoking a WMI method.</returns>
        public object Invoke(string className, string methodName, IDictionary<string, object> invokeParameters)
        {
            // Unlike the params overload, this one passes a new ObjectGetOptions when the class is
            // bound.
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementClass cl = null;
                    try
                    {
                        CheckScopeConnection();
                        cl = new ManagementClass(_scope, new ManagementPath(className), new ObjectGetOptions());
                        return cl.Invoke(methodName, invokeParameters);
                    }
                    finally
                    {
                        if (cl != null)
                        {
                            cl.Dispose();
                        }
                    }
                },
                className,
                methodName,
                logException: false);
        }

        /// <summary>
        /// Builds the whole result list before returning, calling initializeFunc on each object and
        /// disposing the object right afterwards, so initializeFunc must copy out the values it
        /// needs and not keep the object. An empty result gives an empty list.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementBaseObject, T> initializeFunc, bool logException = true)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                    {
                        using (ManagementObjectCollection objects = searcher.Get())
                        {
                            var results = new List<T>();
                            foreach (ManagementBaseObject queryObj in objects)
                            {
                                try
                                {
                                    results.Add(initializeFunc.Invoke(queryObj));
                                }
                                finally
                                {
                                    // The finally block runs even when initializeFunc throws, so
                                    // the current object is disposed before the error reaches the
                                    // retry wrapper.
                                    queryObj?.Dispose();
                                }
                            }

                            return results;
                        }
                    }
                },
                null,
                null,
                query: query,
                logException: _logExceptions);
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="initializeFunc">The initialize function.</param>
        /// <param name="logException">if set to <c>true</c> [log exception].</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is ok")]
        public void ExecuteQuery(string query, Action<ManagementBaseObject> initializeFunc, bool logException = true)
        {
            // Calls initializeFunc on the first object the query returns only; if the query
            // returns nothing it is never called.
            ExecuteActionAndReconnectIfNeeded(
                () =>
                {
                    ManagementObjectCollection objectCollection = null;
                    WithDispose(
                        () =>
                        {
                            CheckScopeConnection();
                            using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                            {
                                objectCollection = searcher.Get();

                                foreach (ManagementBaseObject queryObj in objectCollection)
                                {
                                    initializeFunc(queryObj);
                                    // Stops after one object, so later results are not passed on.
                                    break;
                                }
                            }
                        },
                        objectCollection);
                },
                logException: logException,
                query: query);
        }

        public void ExecuteQuery(string query, Action<ManagementObjectCollection> action, bool logException = true)
        {
            // The action gets the live collection while the searcher is still open and must not
            // keep it beyond the call.
            ExecuteActionAndReconnectIfNeeded(
                () =>
                {
                    ManagementObjectCollection objectCollection = null;
                    WithDispose(
                        () =>
                        {
                            CheckScopeConnection();
                            using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                            {
                                objectCollection = searcher.Get();
                                action(objectCollection);
                            }
                        },
                        objectCollection);
                },
                logException: logException,
                query: query);
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="logException">if set to <c>true</c> [log exception].</param>
        /// <returns>Management object collection.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is ok")]
        public IEnumerable<ManagementObject> ExecuteQuery(string query, bool logException = true)
        {
            // Returns every result as a ManagementObject, each of which the caller must dispose.
            // The Cast throws if an element is not a ManagementObject.
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                    {
                        using (ManagementObjectCollection objects = searcher.Get())
                        {
                            // ToList enumerates inside the using blocks, before the collection is
                            // disposed.
                            var results = objects.Cast<ManagementObject>().ToList();
                            return results;
                        }
                    }
                },
                null,
                null,
                query: query,
                logException: logException);
        }

        /// <summary>
        /// Counts by enumerating the whole result and disposing each object along the way; three
        /// results give 3 and an empty result gives 0.
        /// </summary>
        public int CountObjects(string query, bool logException = true)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    CheckScopeConnection();
                    using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                    {
                        using (ManagementObjectCollection objects = searcher.Get())
                        {
                            int count = 0;
                            foreach (ManagementBaseObject queryObj in objects)
                            {
                                count++;
                                if (queryObj != null)
                                {
                                    queryObj.Dispose();
                                }
                            }

                            return count;
                        }
                    }
                },
                null,
                null,
                query: query,
                logException: logException);
        }

        /// <summary>
        /// Counts every match rather than stopping at the first, so cost grows with the size of the
        /// result.
        /// </summary>
        public bool IsAnyObject(string query, bool logException = true)
        {
            return CountObjects(query, logException) > 0;
        }

        /// <summary>
        /// Calls GetText directly without CheckScopeConnection; the wrapper still retries and turns
        /// errors into WmiException.
        /// </summary>
        public string GetText(ManagementObject managementObject, TextFormat textFormat = TextFormat.CimDtd20)
        {
            return ExecuteFunctionAndReconnectIfNeeded(
                () => managementObject.GetText(textFormat),
                logException: false);
        }

        /// <summary>
        /// Gets default resource allocation setting for disk, processors etc.
        /// </summary>
        /// <param name="resourceType">Type of resource.</param>
        /// <param name="resourceSubtype">The resource subtype. For disk it is VirtualHardDisk.</param>
        /// <param name="otherResourceType">For device is PCI Express Graphics Adapter (VDGADevice).</param>
        /// <returns>Resource management setting data.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is return value")]
        public ManagementObject GetResourceAllocationSettingDataDefault(ushort resourceType, string resourceSubtype,
            string otherResourceType)
        {
            // Builds a Msvm_ResourcePool query from the arguments and returns the default setting
            // found by GetResourceAllocationSettingDataDefaultInternal, or null. With resourceType
            // 5 and subtype "Sub" (not OtherResource) the filter reads ResourceType = '5' and
            // ResourceSubType = 'Sub' and OtherResourceType = null. For OtherResource with
            // otherResourceType "Y" it reads ResourceSubType = null and OtherResourceType = 'Y'. A
            // null resourceSubtype drops that clause.
            return ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    ManagementObject result = null;
                    var query = new StringBuilder();
                    query.AppendFormat(CultureInfo.InvariantCulture, "select * from Msvm_ResourcePool where ResourceType = '{0}' and ", resourceType);
                    // Chooses which of the two type columns holds the quoted value and which is
                    // compared with null.
                    bool isOtherResource = resourceType == (ushort)VirtualizationResourceType.OtherResource;
                    if (resourceSubtype != null)
                    {
                        query.AppendFormat(CultureInfo.InvariantCulture,
                            "ResourceSubType = {1}{0}{1} and ",
                            isOtherResource ? "null" : EscapeWqlString(resourceSubtype),
                            isOtherResource ? string.Empty : "'");
                    }

                    // With OtherResource and a null otherResourceType, EscapeWqlString returns
                    // null, which AppendFormat writes as empty text, giving OtherResourceType =
                    // ''.
                    query.AppendFormat(CultureInfo.InvariantCulture,
                        "OtherResourceType = {1}{0}{1}",
                        isOtherResource ? EscapeWqlString(otherResourceType) : "null",
                        isOtherResource ? "'" : string.Empty);
                    using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query.ToString())))
                    {
                        // Disposed by WithDispose together with each object it yields once the
                        // default has been read.
                        ManagementObjectCollection poolResources = searcher.Get();
                        WithDispose(() =>
                                    {
                                        result = GetResourceAllocationSettingDataDefaultInternal(poolResources);
                                    },
                                    poolResources);
                    }

                    return result;
                },
                logException: false);
        }

        /// <summary>
        /// Refreshes the job and polls every 500 ms while JobState is 3 or 4, then treats 7 as
        /// success. Any other final state raises a WmiException built from ErrorCode and
        /// ErrorDescription, logged at error level first. The loop has no timeout and does not
        /// watch the cancellation token.
        /// </summary>
        public void WaitJobToComplete(ManagementObject job)
        {
            job.Get();
            var jobstate = (ushort)job["JobState"];

            while (jobstate == 3 || jobstate == 4)
            {
                Thread.Sleep(500);
                job.Get();
                jobstate = (ushort)job["JobState"];
            }

            if (jobstate != 7)
            {
                var retCode = (WmiDefinitions.ReturnCode)job["ErrorCode"];
                // ErrorCode is cast to the return-code enum, and its 16-bit value becomes the
                // exception's code.
                var exception = new WmiException(SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.MethodCallFailedWithError, retCode, job["ErrorDescription"]), retCode.ToUInt16());
                _logger.ErrorException(exception, exception.Message);
                throw exception;
            }
        }

        /// <summary>
        /// Looks only when exactly one pool matches; zero or several pools give null. From the pool
        /// it follows the related Msvm_AllocationCapabilities objects and their
        /// Msvm_SettingsDefineCapabilities relationships, and takes the first relationship whose
        /// ValueRole is 0.
        /// </summary>
        private static ManagementObject GetResourceAllocationSettingDataDefaultInternal(ManagementObjectCollection poolResources)
        {
            ManagementObject result = null;
            if (poolResources.Count == 1)
            {
                foreach (ManagementObject poolResource in poolResources)
                {
                    ManagementObjectCollection allocationCapabilities = null;
                    WithDispose(() =>
                                {
                                    allocationCapabilities = poolResource.GetRelated("Msvm_AllocationCapabilities");
                                    foreach (ManagementObject allocationCapability in allocationCapabilities)
                                    {
                                        ManagementObjectCollection settingDatas = null;
                                        WithDispose(() =>
                                                    {
                                                        settingDatas =
                                                            allocationCapability.GetRelationships(
                                                                "Msvm_SettingsDefineCapabilities");
                                                        foreach (ManagementObject settingData in settingDatas)
                                                        {
                                                            if
                                                                (Convert.ToInt16(
                                                                    settingData[
                                                                        "ValueRole"],
                                                                    CultureInfo
                                                                        .InvariantCulture) ==
                                                                 0)
                                                            {
                                                                // Binds a new object from the PartComponent path
                                                                // without passing the instance scope.
                                                                result =
                                                                    new
                                                                        ManagementObject(
                                                                        settingData[
                                                                            "PartComponent"]
                                                                            .ToString());
                                                                // Leaves only the inner loop, so the loop over
                                                                // capabilities continues and a later capability with
                                                                // a ValueRole 0 entry replaces the result.
                                                                break;
                                                            }
                                                        }
                                                    },
                                                    settingDatas);
                                    }
                                },
                                allocationCapabilities);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs act and then, even if it throws, disposes each object the collection yields and
        /// finally the collection itself. The collection used is the reference passed in at call
        /// time; a null reference disposes nothing.
        /// </summary>
        private static void WithDispose(Action act, ManagementObjectCollection collection)
        {
            try
            {
                act();
            }
            finally
            {
                if (collection != null)
                {
                    foreach (ManagementBaseObject mbo in collection)
                    {
                        if (mbo != null)
                        {
                            mbo.Dispose();
                        }
                    }

                    collection.Dispose();
                }
            }
        }

        /// <summary>
        /// Escapes backslashes before quotes, so the backslash added for a quote is not doubled
        /// again: O'Brien becomes O\'Brien and a\b becomes a\\b. Null stays null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value?.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Creates managemenet object class by class name in a given WMI scope.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>Instance of ManagementClass object.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's ok. Method client should care about that.")]
        private ManagementClass CreateManagementClassInternal(string className, IDictionary<string, object> parameters)
        {
            var cl = new ManagementClass(_scope, new ManagementPath(className), null);
            foreach (var parameter in parameters)
            {
                try
                {
                    cl[parameter.Key] = parameter.Value;
                }
                catch
                {
                    cl.Dispose();
                    throw;
                }
            }

            return cl;
        }

        /// <summary>
        /// Overload with no class, method or query context; used by Connect.
        /// </summary>
        private WmiException ProcessException(Exception ex, bool logException = true)
        {
            return ProcessException(ex, string.Empty, string.Empty, string.Empty, logException);
        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "It's ok")]
        private WmiException ProcessException(Exception ex, string className, string methodName, string wmiQuery, bool logException = true)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            if (ex is WmiException)
            {
                return ex as WmiException;
            }

            string errorMessage = SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.UnknownWmiError, ex.Message);
            if (ex is UnauthorizedAccessException)
            {
                // A local access-denied UnauthorizedAccessException keeps the generic message.
                if (!_isLocalhost)
                {
                    errorMessage = AccessDeniedOnRemoteHost;
                }
            }
            else if (ex is ManagementException)
            {
                string exceptionMessage = GetExceptionMessageByErrorCode(ex as ManagementException, className, methodName, wmiQuery);
                // A null or empty mapped message leaves the generic text in place.
                if (!string.IsNullOrEmpty(exceptionMessage))
                {
                    errorMessage = exceptionMessage;
                }
            }
            else if (ex is COMException)
            {
                var comException = ex as COMException;
                const uint UnknownDisconnected = 0x80010108;
                const uint NotEnoughStorageIsAvailable = 0x80070008;
                const uint ServerExecutionFailed = 0x80080005;
                const uint ServiceNotStarted = 0x80070422;
                const uint RpcServerUnavailable = 0x800706BA;
                const uint RpcCallFailed = 0x800706BE;
                // The code is read as unsigned so it can be compared with the hexadecimal
                // constants; codes not listed keep the generic message.
                switch ((uint)comException.ErrorCode)
                {
                    case UnknownDisconnected:
                    case NotEnoughStorageIsAvailable:
                    case ServerExecutionFailed:
                        errorMessage = SafeFormatter.Format(WmiApiLocalization.Culture, RpcDisconnected);
                        break;
                    case RpcServerUnavailable:
                        errorMessage = _isLocalhost ? RpcIsNotRunningOnLocalHost : RpcIsNotRunningOnRemoteHost;
                        break;
                    case ServiceNotStarted:
                        errorMessage = WmiServiceIsNotRunning;
                        break;
                    case RpcCallFailed:
                        errorMessage = _isLocalhost ? RpcFailedOnLocalHost : RpcFailedOnRemoteHost;
                        break;
                }
            }

            // Adds the failing query and the current scope's namespace path, so the message shows
            // which namespace the query ran in after a reconnect.
            if (!string.IsNullOrEmpty(wmiQuery))
            {
                errorMessage = errorMessage
                    + System.Environment.NewLine
                    + SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WMIQuery, wmiQuery, _scope.Path.NamespacePath);
            }

            // Logs every time it runs, so each failed attempt inside the retry loop gets its own
            // log entry.
            _logger.LogException(logException ? LogLevel.Error : LogLevel.Trace, ex, errorMessage);
            return new WmiException(errorMessage, ex);
        }

        /// <summary>
        /// Gets the exception message by error code.
        /// </summary>
        /// <param name="managementException">The management exception.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="wmiQuery">The WMI query.</param>
        /// <returns>Custom exception message.</returns>
        private string GetExceptionMessageByErrorCode(ManagementException managementException,
            string className,
            string methodName,
            string wmiQuery)
        {
            // Maps a WMI status code to a tailored message and returns null for codes it does not
            // handle, leaving the caller's generic text. Several cases switch wording on
            // _isLocalhost, for example pointing at provider registration for a local timeout and
            // at network access for a remote one.
            switch (managementException.ErrorCode)
            {
                case ManagementStatus.AccessDenied:
                    {
                        return _isLocalhost ? AccessDeniedOnLocalHost : AccessDeniedOnRemoteHost;
                    }
                case ManagementStatus.Timedout:
                    {
                        return WmiApiLocalization.CallTimedOutExep + (_isLocalhost ? WmiApiLocalization.PleaseCheckRegisteredWMIProviders :  WmiApiLocalization.PleaseCheckNetworkAccebRemoteMachine);
                    }
                case ManagementStatus.OperationCanceled:
                    return WmiApiLocalization.TheWMIOperationWasCanceled2; 
                case ManagementStatus.Failed:
                    return WmiApiLocalization.CallToWMIProviderFailed;
                case ManagementStatus.ProviderNotFound:
                    return WmiApiLocalization.ProviderReferencedDoesntHaveRegistration;
                case ManagementStatus.ProviderFailure:
                    return WmiApiLocalization.WmiProviderFailedAfterInitial;
                case ManagementStatus.ProviderLoadFailure:
                    return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.SystemCannotLocateWmiProviderSoCheckReg, TroubleshootingLink);
                case ManagementStatus.InvalidProviderRegistration:
                    return WmiApiLocalization.WmiProviderHasIncorrectOrIncomRegSoCheck;
                case ManagementStatus.InitializationFailure:
                    return WmiApiLocalization.WmiProviderFailedToInitialSOCheckRegOrReboot;
                case ManagementStatus.NotAvailable:
                    return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WMIResOrRemoteHostUnavailiable, _isLocalhost ? WmiApiLocalization.WmiResource : WmiApiLocalization.RemoteHost, 
                        _isLocalhost ? string.Empty : WmiApiLocalization.PleaseCheckNetworkForRemoteMachine);
                case ManagementStatus.InvalidClass:
                case ManagementStatus.NotFound:
                    // A bare query with no class or method: the class name is taken from its
                    // "from" clause. For "SELECT * FROM Win32_Foo WHERE x=1" the message names
                    // Win32_Foo.
                    if (string.IsNullOrEmpty(className) && string.IsNullOrEmpty(methodName) && !string.IsNullOrEmpty(wmiQuery))
                    {
                        var match = QueryMatch.Match(wmiQuery);
                        if (!match.Success)
                        {
                            return SafeFormatter.Format(WmiApiLocalization.Culture, WmiClassNotFoundOnMachine);
                        }

                        className = match.Groups["class_name"].Value;
                        return SafeFormatter.Format(WmiApiLocalization.Culture, WmiClassOrPropertiesNotFound, className);
                    }

                    // A class but no method, as with FindManagementObject or
                    // CreateManagementClass, gives the class-only message.
                    if (string.IsNullOrEmpty(methodName))
                    {
                        return SafeFormatter.Format(WmiApiLocalization.Culture, WmiClassNotFound, className);
                    }

                    return SafeFormatter.Format(WmiApiLocalization.Culture, WmiClassOrMethodNotFound, className, methodName);
                case ManagementStatus.InvalidNamespace:
                    // Names the namespace the instance was built with, not the full remote path.
                    return SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.InvalidNamespace, _rootPath);
                case ManagementStatus.TypeMismatch:
                case ManagementStatus.OutOfMemory:
                case ManagementStatus.InvalidContext:
                case ManagementStatus.InvalidParameter:
                case ManagementStatus.CriticalError:
                case ManagementStatus.InvalidStream:
                case ManagementStatus.NotSupported:
                case ManagementStatus.InvalidSuperclass:
                case ManagementStatus.InvalidObject:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Connects only when the current scope is not yet connected. If Connect fails it throws a
        /// WmiException whose InnerException is the original error, so the retry loop can still
        /// read its COM code.
        /// </summary>
        private void CheckScopeConnection()
        {
            if (!_scope.IsConnected)
            {
                Connect();
            }
        }

        /// <summary>
        /// Credentials are sent only for a remote host with a non-blank UserName; a local host or a
        /// missing name gives empty user and password. When ParseLoginStatic reports no workgroup
        /// the whole UserName is prefixed with HostName, so user admin on host srv01 becomes
        /// srv01\admin.
        /// </summary>
        private ConnectionOptions GetConnectionOptions(AuthenticationLevel authenticationLevel)
        {
            string userNameAuthentication = UserName ?? string.Empty;
            string passwordAuthentication = Password ?? string.Empty;
            if (!_isLocalhost && !string.IsNullOrWhiteSpace(UserName))
            {
                string workgroup;
                string username;
                NetworkHelper.ParseLoginStatic(UserName, out workgroup, out username);
                if (string.IsNullOrWhiteSpace(workgroup) && !string.IsNullOrWhiteSpace(HostName))
                {
                    userNameAuthentication = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", HostName, userNameAuthentication);
                }
            }
            else
            {
                userNameAuthentication = string.Empty;
                passwordAuthentication = string.Empty;
            }

            // Uses impersonation and enables privileges on every connection the scope makes.
            return new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = authenticationLevel,
                EnablePrivileges = true,
                Username = userNameAuthentication,
                Password = passwordAuthentication
            };
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private ManagementScope CreateScope(string rootPath, AuthenticationLevel authenticationLevel)
        {
            if (string.IsNullOrWhiteSpace(HostName) || _isLocalhost)
            {
                return new ManagementScope(rootPath);
            }

            string wmiPath = string.Format(
                CultureInfo.InvariantCulture,
                @"\\{0}{1}{2}",
                HostName,
                rootPath.StartsWith(@"\", StringComparison.OrdinalIgnoreCase) ? string.Empty : @"\",
                rootPath);

            return new ManagementScope(wmiPath, GetConnectionOptions(authenticationLevel));
        }

        /// <summary>
        /// Looks for an output property named Job and, when it holds a non-empty path, binds that
        /// job in the current scope and waits for it; a missing or empty Job returns at once. The
        /// Value is cast to string, so Job must hold text or null.
        /// </summary>
        private void WaitWmiCallToComplete(ManagementBaseObject result)
        {
            PropertyData jobProperty = result.Properties.Cast<PropertyData>().FirstOrDefault(property => property.Name == "Job");
            string jobPath = jobProperty != null ? (string)jobProperty.Value : string.Empty;

            if (string.IsNullOrEmpty(jobPath))
            {
                return;
            }

            using (var mgtObj = new ManagementObject(_scope, new ManagementPath(jobPath), null))
            {
                WaitJobToComplete(mgtObj);
            }
        }

        /// <summary>
        /// Invokes methodName on the first instance the class yields, passing invokeParameters as
        /// the single argument, and returns null when there are no instances. The return from
        /// inside the loop still runs the finally block, which disposes the class and then each
        /// object the collection yields and the collection itself.
        /// </summary>
        private object InvokeInstanceInternal(string className, string methodName, object invokeParameters)
        {
            ManagementClass cl = null;
            ManagementObjectCollection objects = null;
            try
            {
                CheckScopeConnection();
                cl = new ManagementClass(_scope, new ManagementPath(className), null);
                objects = cl.GetInstances();
                foreach (ManagementObject managementObject in objects)
                {
                    return managementObject.Invoke(methodName, new object[] { invokeParameters });
                }
            }
            finally
            {
                if (cl != null)
                {
                    cl.Dispose();
                }

                if (objects != null)
                {
                    foreach (var queryObj in objects)
                    {
                        if (queryObj != null)
                        {
                            queryObj.Dispose();
                        }
                    }

                    objects.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Runs func and, on failure, turns the error into a WmiException through ProcessException,
        /// then decides from the inner COM code whether to reconnect and try again. "RPC server
        /// unavailable" on a remote host is retried until _timeoutInSeconds has passed. Disconnect,
        /// not-enough-storage and server-execution-failed get one reconnect attempt. Any other
        /// error is thrown at once.
        /// </summary>
        private T ExecuteFunctionAndReconnectIfNeeded<T>(
            Func<T> func,
            string className,
            string methodName,
            string query = null,
            bool logException = false)
        {
            var sw = new Stopwatch();
            sw.Start();

            bool needReconnect = false;
            // Despite its name, this flag ends up true only when the target is remote and the RPC
            // server was unavailable; it turns on the timed retry below.
            bool isLocalhost = false;
            // Counts disconnect-type failures since the last "RPC server unavailable".
            int numberOfRPCErrors = 0;
            while (true)
            {
                try
                {
                    T res = func();
                    return res;
                }
                catch (Exception ex)
                {
                    WmiException wmiEx = ProcessException(ex, className, methodName, query, logException);
                    var comException = wmiEx.InnerException as COMException;
                    if (comException != null)
                    {
                        const uint UnknownDisconnect = 0x80010108;
                        const uint RPCNotAvailable = 0x800706BA;
                        const uint NotEnoughStorageIsAvailable = 0x80070008;
                        const uint ServerExecutionFailed = 0x80080005;
                        switch ((uint)comException.ErrorCode)
                        {
                            case RPCNotAvailable: // rpc server is unavailable
                                {
                                    // True only for a remote target, so a local "RPC server
                                    // unavailable" is thrown at once. Resetting the count lets a
                                    // disconnect-type error after this get its own single retry.
                                    isLocalhost = !_isLocalhost;
                                    numberOfRPCErrors = 0;
                                    break;
                                }

                            case UnknownDisconnect:
                                // Sample: Exception has been thrown.
                                // System.Runtime.InteropServices.COMException (0x80010108): Object invoked has disconnected from its clients. (Exception from HRESULT: 0x80010108 (RPC_E_DISCONNECTED))
                            case NotEnoughStorageIsAvailable:
                            // Exception: 0x80070008 - Not enough storage is available to process this command
                            case ServerExecutionFailed:
                                {
                                    // First such error: the count becomes 1 and a retry follows; a
                                    // second one raises it to 2 and the exception is thrown.
                                    needReconnect = true;
                                    numberOfRPCErrors++;
                                    break;
                                }
                        }

                        bool isReconnectTimeout = false;
                        // A remote "RPC server unavailable" keeps retrying until the stopwatch has
                        // reached _timeoutInSeconds. With the default of 0 this never retries. For
                        // example, with a timeout of 30 the retries stop once 30 seconds have
                        // passed since the first call.
                        if (isLocalhost && _timeoutInSeconds > 0)
                        {
                            if (sw.Elapsed.TotalSeconds < _timeoutInSeconds)
                            {
                                isReconnectTimeout = true;
                            }
                        }

                        // Allows exactly one reconnect for a disconnect-type error regardless of
                        // the timeout setting.
                        if (needReconnect && numberOfRPCErrors <= 1)
                        {
                            isReconnectTimeout = true;
                        }

                        if (isReconnectTimeout)
                        {
                            // Waits up to DelayTimeToReconnect, or less if the token is cancelled,
                            // then throws OperationCanceledException, which leaves the loop
                            // without being turned into a WmiException.
                            _cancellationToken.WaitHandle.WaitOne(DelayTimeToReconnect);
                            _cancellationToken.ThrowIfCancellationRequested();
                            // If the new connection fails, Connect throws a WmiException from
                            // inside this catch block, so that error ends the call instead of
                            // being retried.
                            Reconnect();
                            _logger.Debug("Trying to execute WMI call again...");
                            // Both flags are cleared before the next attempt, so a retry needs a
                            // new failure code; numberOfRPCErrors is kept, so the single-reconnect
                            // limit holds across attempts.
                            needReconnect = isLocalhost = false;
                            continue;
                        }
                    }

                    // Reached for non-COM failures, unlisted COM codes and retries that ran out;
                    // the exception was already logged by ProcessException.
                    throw wmiEx;
                }
            }
        }

        /// <summary>
        /// No class, method or query context, so error messages from these calls stay generic.
        /// </summary>
        private T ExecuteFunctionAndReconnectIfNeeded<T>(Func<T> func, bool logException = false)
        {
            return ExecuteFunctionAndReconnectIfNeeded(func, null, null, null, logException);
        }

        /// <summary>
        /// Adapts an action to the function-based loop by returning a dummy 0, so actions get the
        /// same retry and error handling.
        /// </summary>
        private void ExecuteActionAndReconnectIfNeeded(
            Action action,
            string className = null,
            string methodName = null,
            string query = null,
            bool logException = false)
        {
            ExecuteFunctionAndReconnectIfNeeded(
                () =>
                {
                    action();
                    return 0;
                },
                className,
                methodName,
                query,
                logException);
        }
    }
}
