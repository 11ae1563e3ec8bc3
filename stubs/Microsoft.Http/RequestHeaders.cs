// Stands in for RequestHeaders of Microsoft.Http (the WCF REST Starter Kit), which no registry
// serves: headers by name (case-insensitive), plus the Accept-Language values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Http
{
    public class RequestHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HeaderValues<string> AcceptLanguage { get; } = new HeaderValues<string>();

        public string this[string name]
        {
            get { return _headers[name]; }
            set { _headers[name] = value; }
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> when the header is already there.
        /// </summary>
        public void Add(string name, string value)
        {
            _headers.Add(name, value);
        }

        public bool ContainsKey(string name)
        {
            return _headers.ContainsKey(name);
        }

        public bool Remove(string name)
        {
            return _headers.Remove(name);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
