namespace Replay.Common.Implementation.Metadata.EC2
{
    using System;
    using System.Net;
    using System.Text;

    using Microsoft.Http;

    using Replay.Localization.Base.Contracts;

    /// <summary>
    ///     Content loader.
    /// </summary>
    public class ContentLoader : IContentLoader
    {
        /// <summary>
        /// Check whether we can connect to some URI.
        /// </summary>
        public void TryConnect(Uri uri, TimeSpan timeout)
        {
            using (var client = new HttpClient())
            {
                // Only this probe uses the configured timeout; LoadBlob uses the WebClient
                // defaults.
                client.TransportSettings.ConnectionTimeout = timeout;
                try
                {
                    // HEAD checks reachability without downloading a body. Any status other than
                    // 200, including other 2xx codes, counts as a failure.
                    var response = client.Send(HttpMethod.HEAD, uri);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException(
                            SafeFormatter.Format(MetadataLocalization.Culture, MetadataLocalization.ErrorRetrievingBaseEcMetadataWebStatusCode, response.StatusCode),
                            WebExceptionStatus.ProtocolError);
                    }
                }
                catch (HttpStageProcessingException exception)
                {
                    // The transport exception is wrapped so that callers only need to handle
                    // WebException.
                    throw new WebException(MetadataLocalization.ErrorRetrievingBaseEcMetadata, exception);
                }
            }
        }

        /// <summary>
        ///     Load string content from uri.
        /// </summary>
        /// <param name="uri">Uri to load content string from.</param>
        /// <returns>Content string.</returns>
        public string LoadString(Uri uri)
        {
            var data = this.LoadBlob(uri);

            if (data != null)
            {
                // The content is decoded as UTF-8. If LoadBlob returns null, the result is an
                // empty string, never null.
                return Encoding.UTF8.GetString(data);
            }

            return string.Empty;
        }

        /// <summary>
        ///     Load content blob from uri.
        /// </summary>
        /// <param name="uri">Uri to load content blob from.</param>
        /// <returns>Content blob.</returns>
        public byte[] LoadBlob(Uri uri)
        {
            using (var webTransfer = new WebClient())
            {
                return webTransfer.DownloadData(uri);
            }
        }
    }
}
