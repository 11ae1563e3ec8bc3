namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Sends GET and POST requests to the management service, authenticating every request with one
    /// client certificate supplied at construction.
    /// </summary>
    public class WindowsAzureRestApiRequestExecutor : IWindowsAzureRestApiRequestExecutor
    {
        /// <summary>
        /// Sent as the x-ms-version header on every request; it is public so other code can refer
        /// to it.
        /// </summary>
        public const string RequestHeaderVersionValue = "2015-04-01";
        private const string RequestHeaderVersionName = "x-ms-version";
        private const string ContentType = "application/xml";
        private const string MethodGet = "GET";
        private const string MethodPost = "POST";
        private readonly X509Certificate2 _certificate;

        public WindowsAzureRestApiRequestExecutor(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public WindowsAzureRestApiResponse ExecuteGetRequest(Uri requestUri)
        {
            HttpWebRequest request = CreateRequest(requestUri, MethodGet);

            return GetResponse(request);
        }

        public WindowsAzureRestApiResponse ExecutePostRequest(Uri requestUri, XDocument xmlRequestBody = null)
        {
            HttpWebRequest request = CreateRequest(requestUri, MethodPost);

            // With no body, nothing is written to the request stream and the POST goes out empty.
            if (xmlRequestBody != null)
            {
                using (var streamWriter = new StreamWriter(request.GetRequestStream(), Encoding.UTF8))
                {
                    // DisableFormatting writes the XML on one line, with no added indentation or
                    // whitespace.
                    xmlRequestBody.Save(streamWriter, SaveOptions.DisableFormatting);
                }
            }

            return GetResponse(request);
        }

        /// <summary>
        /// Creates a new, configured HTTP request.
        /// </summary>
        /// <param name="requestUri">The request URI.</param>
        /// <param name="method">The request method.</param>
        /// <returns>A new, configured HTTP request.</returns>
        private HttpWebRequest CreateRequest(Uri requestUri, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.ClientCertificates.Add(_certificate);
            // Every request carries the version header, so the service knows which API version the
            // caller expects.
            request.Headers.Add(RequestHeaderVersionName, RequestHeaderVersionValue);
            request.ContentType = ContentType;
            request.Method = method;

            return request;
        }

        /// <summary>
        /// Gets the response based on a request.
        /// </summary>
        /// <param name="request">The request for which to get the response.</param>
        /// <returns>The response based on the request.</returns>
        private static WindowsAzureRestApiResponse GetResponse(WebRequest request)
        {
            var response = new WindowsAzureRestApiResponse();
            WebResponse webResponse = null;

            try
            {
                webResponse = request.GetResponse();
                response.XmlResponseContent = GetResponseMessage(webResponse);                
            }
            catch (WebException ex)
            {
                // ex.Response is null when no reply was received, as on a timeout or a name lookup
                // failure. In that case the WebException is passed on to the caller.
                webResponse = ex.Response;
                if (webResponse == null)
                {
                    throw;
                }
                response.Error = GetResponseMessage(webResponse);
            }

            // The response is closed only after its body has been read, so the connection is
            // released for both success and error replies.
            webResponse.Close();

            return response;
        }

        /// <summary>
        /// Gets the as text response body.
        /// </summary>
        /// <param name="response">The response for which to return the text message.</param>
        /// <returns>The response text.</returns>
        private static string GetResponseMessage(WebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                // A null stream gives a null message, which callers treat like an empty one.
                if (stream == null)
                {
                    return null;
                }

                using (var streamReader = new StreamReader(stream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
