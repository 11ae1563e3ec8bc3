/*
 * Holds one authenticated SOAP session to an ESXi or vSphere endpoint and reuses that session's
 * cookies for plain HTTP file transfers against datastores. Connect builds a VimService from the
 * factory, retrieves the service content, logs in when a session manager is present and raises
 * Connected, while Disconnect and Dispose log out and drop the service. Query and
 * RefreshConnection form a retry path: a NotAuthenticated SOAP fault leads to a lock-guarded
 * refresh that probes the session and, if it is still rejected, reconnects with the stored URL and
 * credentials before the call is tried once more. DownloadFile and UploadFile read cookies from
 * the current service, so Connect must have run first.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Services.Protocols;
    using System.Xml;

    using Localization.Base.Contracts;

    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.VSphereApi;
    using Replay.Logging;

    public class EsxConnection : IEsxConnection
    {
        private const string SdkUrlFormat = "{0}/sdk/";

        /// <summary>
        /// https://developercenter.vmware.com/web/dp/doc/preview?id=1142
        ///
        /// scheme = https
        /// host = {ESX hostname or IP}
        /// port = 443
        /// path = /folder/{the path of the file}
        /// query = dcPath={URL-encoded datacenter name}&dsName={URL-encoded datastore name}
        /// </summary>
        private const string FileAccessTemplate = "https://{0}/folder/{1}?dcPath={2}&dsName={3}&enc=std";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The handler keeps no cookie jar of its own; SetSessionCookies adds the session cookies
        /// to each request as raw Cookie headers instead.
        /// </summary>
        private static readonly HttpClientHandler _httpClientHandler = new HttpClientHandler { UseCookies = false };
        /// <summary>
        /// Static, so one client is shared by every EsxConnection instance.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(_httpClientHandler);
        /// <summary>
        /// Lock object that serializes RefreshConnection, so concurrent authentication failures are
        /// handled one at a time.
        /// </summary>
        private readonly object _refreshConnection;
        /// <summary>
        /// Built in the constructor from svcRefName and passed to RetrieveServiceContent and
        /// CurrentTime.
        /// </summary>
        private readonly VimApi.ManagedObjectReference _svcRef;
        private readonly IVimServiceFactory _vimServiceFactory;
        private readonly CancellationToken _shutdownCancellationToken;
        private readonly int _vimServiceTimeout;
        private readonly int _vimServiceGetInfoTimeout;
        /// <summary>
        /// Null before Connect and after Disconnect or Dispose.
        /// </summary>
        private VimApi.VimService _service;
        private ConnectionState _state;
        private VimApi.ServiceContent _sic;
        /// <summary>
        /// URL and credentials are kept so RefreshConnection can call Connect again with the same
        /// values.
        /// </summary>
        private string _serverUrl;
        private string _user;
        private string _password;
        /// <summary>
        /// Set at the end of Connect and read by GetFileUri for file requests.
        /// </summary>
        private string _hostName;

        public EsxConnection(
            IVimServiceFactory vimServiceFactory,
            string svcRefName,
            CancellationToken shutdownCancellationToken,
            ESXi.Configuring.EsxConnectionConfiguration esxConnectionConfiguration)
        {
            _vimServiceFactory = vimServiceFactory;
            _state = ConnectionState.Disconnected;
            _refreshConnection = new object();
            _svcRef = new VimApi.ManagedObjectReference { type = "ServiceInstance", Value = svcRefName };
            _shutdownCancellationToken = shutdownCancellationToken;
            // TimeSpan values become whole milliseconds for VimService.Timeout; the int cast drops
            // any fraction of a millisecond.
            _vimServiceTimeout = (int)esxConnectionConfiguration.VimServiceTimeout.TotalMilliseconds;
            _vimServiceGetInfoTimeout = (int)esxConnectionConfiguration.VimServiceGetInfoTimeout.TotalMilliseconds;
        }

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler AboutToDisconnect;

        public event EventHandler ConnectionRefreshed;

        public VimApi.ManagedObjectReference ServiceRef
        {
            get { return _svcRef; }
        }

        public VimApi.ServiceContent ServiceContent
        {
            get { return _sic; }
        }

        /// <summary>
        /// PropCol and Root read _sic, which is null before Connect and after Disconnect, so they
        /// are only usable while connected.
        /// </summary>
        public VimApi.ManagedObjectReference PropCol
        {
            get { return _sic.propertyCollector; }
        }

        public VimApi.ManagedObjectReference Root
        {
            get { return _sic.rootFolder; }
        }

        public ConnectionState State
        {
            get { return _state; }
        }

        public bool IsConnected
        {
            get { return State == ConnectionState.Connected; }
        }

        /// <summary>
        /// After Login this container holds the session cookie that SetSessionCookies copies into
        /// HTTP requests.
        /// </summary>
        public CookieContainer Cookies
        {
            get { return _service.CookieContainer; }
        }

        /// <summary>
        /// Uses a separate short-lived service with its own timeout and an empty cookie jar; it
        /// does not log in and leaves the connection's state untouched. The url is used as given,
        /// without the /sdk/ suffix that Connect adds.
        /// </summary>
        public VimApi.AboutInfo GetInfo(string url)
        {
            using (var service = _vimServiceFactory.Create())
            {
                service.Url = url;
                service.Timeout = _vimServiceGetInfoTimeout;
                service.CookieContainer = new CookieContainer();

                var sic = service.RetrieveServiceContent(_svcRef);
                return sic.about;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#", Justification = "you're not the boss of me")]
        public void Connect(string url, string userName, string password)
        {
            // Reconnecting over an existing service first logs out and raises AboutToDisconnect
            // and Disconnected.
            if (_service != null)
            {
                Disconnect();
            }

            _user = userName;
            _password = password;
            _serverUrl = url;
            if (_service != null)
            {
                _service.Dispose();
                _service = null;
                _state = ConnectionState.Disconnected;
            }

            _service = _vimServiceFactory.Create();
            _service.Url = string.Format(CultureInfo.InvariantCulture, SdkUrlFormat, _serverUrl);
            _service.Timeout = _vimServiceTimeout;
            _service.CookieContainer = new CookieContainer();

            // Retrieving the service content needs no login; it supplies the session manager,
            // property collector and root folder used by the properties above.
            _sic = _service.RetrieveServiceContent(_svcRef);

            // Without a session manager no login is attempted, but the state is still set to
            // Connected.
            if (_sic.sessionManager != null)
            {
                _service.Login(_sic.sessionManager, userName, password, null);
            }

            _state = ConnectionState.Connected;

            if (Connected != null)
            {
                Connected(this, new EventArgs());
            }

            _hostName = new Uri(url).Host;
        }

        /// <summary>
        /// Runs the action against the current service. A SOAP fault whose type is
        /// NotAuthenticated, while shutdown is not requested, causes a connection refresh and
        /// exactly one retry whose failures propagate unchanged; any other fault is logged and
        /// rethrown.
        /// </summary>
        public void Query(Action<VimApi.VimService> serviceAction)
        {
            try
            {
                serviceAction(_service);
            }
            catch (SoapException spe)
            {
                if (_shutdownCancellationToken.IsCancellationRequested || !IsAuthenticationException(spe))
                {
                    _logger.WarnException(spe, "Error during call to the ESXi server '{0}'", _service.Url);
                    throw;
                }
                _logger.WarnException(spe, "Authentication error during call to the ESXi server '{0}'. Refreshing connection...", _service.Url);
                // Passing None makes RefreshConnection fall back to the shutdown token.
                RefreshConnection(CancellationToken.None);
                // _service is read again here because the refresh may have replaced it through
                // Connect.
                serviceAction(_service);
            }
        }

        /// <summary>
        /// Same single retry after a refresh as the void overload, returning the action's result.
        /// </summary>
        public T Query<T>(Func<VimApi.VimService, T> serviceAction)
        {
            try
            {
                return serviceAction(_service);
            }
            catch (SoapException spe)
            {
                if (_shutdownCancellationToken.IsCancellationRequested || !IsAuthenticationException(spe))
                {
                    _logger.WarnException(spe, "Error during call to the ESXi server '{0}'", _service.Url);
                    throw;
                }
                _logger.WarnException(spe, "Authentication error during call to the ESXi server '{0}'. Refreshing connection...", _service.Url);
                RefreshConnection(CancellationToken.None);
                return serviceAction(_service);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing when there is no service. AboutToDisconnect is raised while the session is
        /// still usable; a SoapException from Logout is logged at debug level so cleanup continues,
        /// while other exception types propagate.
        /// </summary>
        public void Disconnect()
        {
            if (_service != null)
            {
                if (AboutToDisconnect != null)
                {
                    AboutToDisconnect(this, new EventArgs());
                }

                try
                {
                    if (_sic != null)
                    {
                        _service.Logout(_sic.sessionManager);
                    }
                }
                catch (SoapException e)
                {
                    _logger.DebugException(e, "Error trying to disconnect");
                }

                _service.Dispose();
                _service = null;
                // Clearing _sic makes ServiceContent null and keeps a later Dispose from logging
                // out again.
                _sic = null;
                _state = ConnectionState.Disconnected;
                if (Disconnected != null)
                {
                    Disconnected(this, new EventArgs());
                }
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "RefreshConnection", Justification = "Nothing wrong with naming here")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SoapException", Justification = "Nothing wrong with naming here")]
        public void RefreshConnection(CancellationToken cancellationToken)
        {
            var shutdownCancellationToken = cancellationToken == CancellationToken.None ? _shutdownCancellationToken : cancellationToken;
            shutdownCancellationToken.ThrowIfCancellationRequested();

            lock (_refreshConnection)
            {
                try
                {
                    // Wait throws OperationCanceledException on cancellation, which is not caught
                    // here; faults from the task arrive wrapped in an AggregateException.
                    Task.Run(() => _service.CurrentTime(ServiceRef)).Wait(shutdownCancellationToken);
                }
                catch (AggregateException e)
                {
                    var soapEx = e.InnerException as SoapException;
                    // Only a SOAP fault whose detail starts with an element carries a type to
                    // inspect; other errors go to the final else branch.
                    if (soapEx != null && soapEx.Detail.FirstChild is XmlElement)
                    {
                        if (IsAuthenticationException(soapEx))
                        {
                            // Connect replaces the service, raising Disconnected and Connected
                            // along the way, and the new session is probed again. A failure here
                            // is thrown from inside the catch block and so propagates as an
                            // AggregateException.
                            Task.Run(
                                () =>
                                {
                                    Connect(_serverUrl, _user, _password);
                                    _service.CurrentTime(ServiceRef);
                                })
                                .Wait(shutdownCancellationToken);

                            // Raised only when a reconnect actually took place.
                            if (ConnectionRefreshed != null)
                            {
                                ConnectionRefreshed(this, new EventArgs());
                            }
                        }
                        else
                        {
                            // Any other typed fault is wrapped with its detail XML and its type
                            // name.
                            throw new VcenterException(
                                SafeFormatter.Format(
                                    VirtualizationLocalization.Culture,
                                    VirtualizationLocalization.RefreshConnectionSoapExceptionSpecifiedType,
                                    soapEx.Detail.InnerXml,
                                    GetExceptionType(soapEx)),
                                soapEx);
                        }
                    }
                    else
                    {
                        // When the inner exception is not a SoapException, soapEx is null, the
                        // message argument becomes null and the original inner exception is
                        // wrapped.
                        throw new VcenterException(
                            SafeFormatter.Format(
                                VirtualizationLocalization.Culture,
                                VirtualizationLocalization.RefreshConnectionUnexpectedResponse,
                                soapEx?.Detail.FirstChild),
                            (Exception)soapEx ?? e.InnerException);
                    }
                }
            }
        }

        /// <summary>
        /// The linked token cancels on either the caller's token or shutdown. A non-success status
        /// throws ConfigurationFileDownloadFailedException naming the status code; otherwise the
        /// whole body is returned as one array.
        /// </summary>
        public async Task<byte[]> DownloadFile(string datacenterName, string dataStoreName, string fileName, CancellationToken cancellationToken)
        {
            _logger.Debug("Downloading file '{0}' from datacenter '{1}', datastore '{2}'", fileName, datacenterName, dataStoreName);

            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdownCancellationToken))
            using (var request = CreateHttpRequestForFileOperations(datacenterName, dataStoreName, fileName, HttpMethod.Get))
            using (var response = await _httpClient.SendAsync(request, cancellationTokenSource.Token))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var msg = string.Format(
                        CultureInfo.InvariantCulture,
                        "File '{0}' download failed with status '{1}'",
                        fileName,
                        response.StatusCode.ToString());

                    throw new ConfigurationFileDownloadFailedException(msg);
                }

                var fileContent = await ReadResponseContent(response);
                return fileContent;
            }
        }

        /// <summary>
        /// Sends the whole array as the body of a PUT; a non-success status throws
        /// ConfigurationFileUploadFailedException.
        /// </summary>
        public async Task UploadFile(string datacenterName, string dataStoreName, string fileName, byte[] data, CancellationToken cancellationToken)
        {
            _logger.Debug("Uploading file '{0}' to datacenter '{1}', datastore '{2}'", fileName, datacenterName, dataStoreName);
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdownCancellationToken))
            using (var request = CreateHttpRequestForFileOperations(datacenterName, dataStoreName, fileName, HttpMethod.Put))
            {
                request.Content = new ByteArrayContent(data);
                using (var response = await _httpClient.SendAsync(request, cancellationTokenSource.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var msg = string.Format(
                            CultureInfo.InvariantCulture,
                            "File '{0}' upload failed with status '{1}'",
                            fileName,
                            response.StatusCode.ToString());

                        throw new ConfigurationFileUploadFailedException(msg);
                    }

                    _logger.Debug("File '{0}' was successfully uploaded to datacenter '{1}', datastore '{2}'", fileName, datacenterName, dataStoreName);
                }
            }
        }

        /// <summary>
        /// Logs out only while _sic is set, i.e. after Connect and before Disconnect. Unlike
        /// Disconnect it raises no events and leaves _state and _sic as they are; a failed logout
        /// is logged as a warning.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (_service != null && _sic != null)
            {
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch (SoapException e)
                {
                    _logger.WarnException(e, "Error trying to disconnect");
                }

                _service.Dispose();
                _service = null;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership is transfered")]
        private HttpRequestMessage CreateHttpRequestForFileOperations(string datacenter, string dataStore, string fileName, HttpMethod method)
        {
            var fileUri = GetFileUri(datacenter, dataStore, fileName);
            var request = new HttpRequestMessage(method, fileUri);
            SetSessionCookies(request);
            return request;
        }

        /// <summary>
        /// Copies each cookie stored for the /sdk/ service URL into its own Cookie header as
        /// "name=value;". It needs a live _service.
        /// </summary>
        private void SetSessionCookies(HttpRequestMessage request)
        {
            var watchedSessionCookies = _service.CookieContainer.GetCookies(new Uri(_service.Url));
            foreach (Cookie watchedSessionCookie in watchedSessionCookies)
            {
                request.Headers.Add(
                    "Cookie",
                    string.Format(CultureInfo.InvariantCulture, "{0}={1};", watchedSessionCookie.Name, watchedSessionCookie.Value));
            }
        }

        /// <summary>
        /// Example: fileName "my vm/a b.vmx" becomes the path "my%20vm/a%20b.vmx", while
        /// HttpUtility.UrlEncode turns a datacenter named "DC 1" into "DC+1".
        /// </summary>
        private Uri GetFileUri(string datacenter, string dataStore, string fileName)
        {
            // Every part is URL-encoded. fileName is escaped per path segment, so any '/' in a
            // nested path is kept as a separator.
            var uri = new Uri(
                string.Format(
                    CultureInfo.InvariantCulture,
                    FileAccessTemplate,
                    HttpUtility.UrlEncode(_hostName),
                    string.Join("/", Array.ConvertAll(fileName.Split('/'), Uri.EscapeDataString)),
                    HttpUtility.UrlEncode(datacenter),
                    HttpUtility.UrlEncode(dataStore)));

            return uri;
        }

        /// <summary>
        /// Buffers the entire body in memory; the copy itself runs synchronously once the stream is
        /// open.
        /// </summary>
        private static async Task<byte[]> ReadResponseContent(HttpResponseMessage response)
        {
            using (var streamToReadFrom = await response.Content.ReadAsStreamAsync())
            using (var ms = new System.IO.MemoryStream())
            {
                streamToReadFrom.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// False when the fault detail has no leading element; otherwise true only when its
        /// xsi:type is exactly "NotAuthenticated".
        /// </summary>
        private static bool IsAuthenticationException(SoapException e)
        {
            var soapFaultDetail = e.Detail.FirstChild as XmlElement;
            if (soapFaultDetail == null)
            {
                return false;
            }

            var typeOfException = GetExceptionType(e);
            return typeOfException == "NotAuthenticated";
        }

        private static string GetExceptionType(SoapException e)
        {
            var soapFaultDetail = e.Detail.FirstChild as XmlElement;
            if (soapFaultDetail == null)
            {
                return null;
            }

            // Reads the xsi:type attribute of the first detail element; XmlElement.GetAttribute
            // gives an empty string when that attribute is absent.
            var typeAtrributeValue = soapFaultDetail.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
            return typeAtrributeValue;
        }
    }
}
