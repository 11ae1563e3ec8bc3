// Stands in for HttpWebRequestTransportSettings of Microsoft.Http (the WCF REST Starter Kit), which
// no registry serves.
using System;

namespace Microsoft.Http
{
    public class HttpWebRequestTransportSettings
    {
        /// <summary>
        /// How long a request may take; null keeps HttpWebRequest's default (100 seconds).
        /// </summary>
        public TimeSpan? ConnectionTimeout { get; set; }
    }
}
