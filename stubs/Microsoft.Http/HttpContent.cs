// Stands in for HttpContent of Microsoft.Http (the WCF REST Starter Kit), which no registry serves:
// a body held in memory.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Http
{
    public class HttpContent : IDisposable
    {
        private readonly byte[] _data;

        private HttpContent(byte[] data, string contentType)
        {
            _data = data;
            ContentType = contentType;
        }

        /// <summary>
        /// Null leaves the request's Content-Type to the client's default headers.
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// The text as UTF-8, with no content type of its own.
        /// </summary>
        public static HttpContent Create(string s)
        {
            return new HttpContent(Encoding.UTF8.GetBytes(s), null);
        }

        public static HttpContent Create(byte[] data, string contentType)
        {
            return new HttpContent(data, contentType);
        }

        /// <summary>
        /// The body the stream the function opens holds from its position on, read at once.
        /// </summary>
        public static HttpContent Create(Func<Stream> streamFactory, string contentType)
        {
            using (var body = new MemoryStream())
            {
                streamFactory().CopyTo(body);
                return new HttpContent(body.ToArray(), contentType);
            }
        }

        public byte[] ReadAsByteArray()
        {
            return _data;
        }

        public string ReadAsString()
        {
            return Encoding.UTF8.GetString(_data);
        }

        public void Dispose()
        {
        }
    }
}
