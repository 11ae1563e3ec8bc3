// Stands in for HttpClient of Microsoft.Http (the WCF REST Starter Kit), which no registry serves:
// Send over System.Net.HttpWebRequest.
using System;
using System.IO;
using System.Net;

namespace Microsoft.Http
{
    public class HttpClient : IDisposable
    {
        public HttpClient()
        {
        }

        public HttpClient(Uri baseAddress)
        {
            BaseAddress = baseAddress;
        }

        public Uri BaseAddress { get; set; }

        /// <summary>
        /// Sent with every request; a content's own type overrides Content-Type.
        /// </summary>
        public RequestHeaders DefaultHeaders { get; } = new RequestHeaders();

        public HttpWebRequestTransportSettings TransportSettings { get; } = new HttpWebRequestTransportSettings();

        public HttpResponseMessage Send(HttpMethod method, Uri uri)
        {
            return Send(method, uri, null);
        }

        /// <summary>
        /// Sends the request and reads the whole answer. An answer with an error status is returned
        /// like any other; a request that gets no answer (refused, timed out, name not resolved)
        /// throws <see cref="HttpStageProcessingException"/>.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, Uri uri, HttpContent content)
        {
            var address = BaseAddress != null && !uri.IsAbsoluteUri ? new Uri(BaseAddress, uri) : uri;
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = method.ToString();
            if (TransportSettings.ConnectionTimeout.HasValue)
            {
                request.Timeout = (int)TransportSettings.ConnectionTimeout.Value.TotalMilliseconds;
            }

            if (TransportSettings.ReadWriteTimeout.HasValue)
            {
                request.ReadWriteTimeout = (int)TransportSettings.ReadWriteTimeout.Value.TotalMilliseconds;
            }

            request.PreAuthenticate = TransportSettings.PreAuthenticate;
            request.AllowWriteStreamBuffering = TransportSettings.AllowWriteStreamBuffering;
            request.SendChunked = TransportSettings.SendChunked;
            request.ClientCertificates.AddRange(TransportSettings.ClientCertificates);

            foreach (var header in DefaultHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = header.Value;
                }
                else
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            if (DefaultHeaders.AcceptLanguage.Count > 0)
            {
                request.Headers[HttpRequestHeader.AcceptLanguage] = string.Join(", ", DefaultHeaders.AcceptLanguage);
            }

            HttpWebResponse response;
            try
            {
                if (content != null)
                {
                    if (content.ContentType != null)
                    {
                        request.ContentType = content.ContentType;
                    }

                    var data = content.ReadAsByteArray();
                    if (!request.SendChunked)
                    {
                        request.ContentLength = data.Length;
                    }

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception) when (exception.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)exception.Response;
            }
            catch (WebException exception)
            {
                throw new HttpStageProcessingException(exception.Message, exception);
            }

            using (response)
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return new HttpResponseMessage
                {
                    StatusCode = response.StatusCode,
                    Content = HttpContent.Create(body.ToArray(), response.ContentType)
                };
            }
        }

        public void Dispose()
        {
        }
    }
}
