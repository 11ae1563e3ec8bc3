// Stands in for HttpWebRequestTransportSettings of Microsoft.Http (the WCF REST Starter Kit), which
// no registry serves.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Http
{
    public class HttpWebRequestTransportSettings
    {
        /// <summary>
        /// How long a request may take; null keeps HttpWebRequest's default (100 seconds).
        /// </summary>
        public TimeSpan? ConnectionTimeout { get; set; }

        /// <summary>
        /// How long each read or write of the request and answer streams may take; null keeps
        /// HttpWebRequest's default (5 minutes).
        /// </summary>
        public TimeSpan? ReadWriteTimeout { get; set; }

        public bool PreAuthenticate { get; set; }

        /// <summary>Whether the request body is buffered before it is sent (HttpWebRequest's default: yes).</summary>
        public bool AllowWriteStreamBuffering { get; set; } = true;

        public bool SendChunked { get; set; }

        /// <summary>The certificates the client presents to the server.</summary>
        public X509CertificateCollection ClientCertificates { get; } = new X509CertificateCollection();
    }
}
