// Stands in for HttpClient of Microsoft.Http (the WCF REST Starter Kit), which no registry serves:
// Send over System.Net.HttpWebRequest.
using System;
using System.Net;

namespace Microsoft.Http
{
    public class HttpClient : IDisposable
    {
        public HttpWebRequestTransportSettings TransportSettings { get; } = new HttpWebRequestTransportSettings();

        /// <summary>
        /// Sends a request without a body. Any answer, whatever its status, is returned; a request
        /// that gets no answer (refused, timed out, name not resolved) throws
        /// <see cref="HttpStageProcessingException"/>.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, Uri uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method.ToString();
            if (TransportSettings.ConnectionTimeout.HasValue)
            {
                request.Timeout = (int)TransportSettings.ConnectionTimeout.Value.TotalMilliseconds;
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return new HttpResponseMessage { StatusCode = response.StatusCode };
                }
            }
            catch (WebException exception) when (exception.Response is HttpWebResponse)
            {
                using (var response = (HttpWebResponse)exception.Response)
                {
                    return new HttpResponseMessage { StatusCode = response.StatusCode };
                }
            }
            catch (WebException exception)
            {
                throw new HttpStageProcessingException(exception.Message, exception);
            }
        }

        public void Dispose()
        {
        }
    }
}
