/*
 * Fakes Google Cloud Storage in process with an HttpListener, so the provider tests need no
 * external server. The constructor picks a free port, registers it as the listener prefix and
 * starts Serve on the thread pool. Serve takes requests one at a time and runs Answer under a lock
 * on the bucket map. Answer chooses the operation by path prefix and by the number of path
 * segments, and Describe, List and Send build the JSON replies. Dispose closes the listener, which
 * makes the pending GetContextAsync throw and ends Serve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// A Google Cloud Storage JSON API on 127.0.0.1, in memory, answering the calls the provider
    /// makes: the token endpoint, buckets, objects (listing by prefix and delimiter, metadata,
    /// ranged media, copy, delete) and resumable uploads. Empty lists are left out, as Google does.
    /// </summary>
    public sealed class GcsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Maps each bucket name to its objects. The inner map uses ordinal comparison, so listings
        /// come back sorted by name byte order.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<string, byte[]>> _buckets = new Dictionary<string, SortedDictionary<string, byte[]>>();
        /// <summary>
        /// Maps a resumable upload session id to its bucket, its object name and the bytes received
        /// so far.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, string, MemoryStream>> _sessions = new Dictionary<string, Tuple<string, string, MemoryStream>>();

        public GcsServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Endpoint);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Endpoint { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // This is reached when Dispose closes the listener; returning ends the loop.
                    return;
                }

                // Bucket and session state are read and changed only while this lock is held.
                lock (_buckets)
                {
                    try
                    {
                        Answer(context.Request, context.Response);
                    }
                    catch (Exception e)
                    {
                        // A failed dictionary lookup for a missing bucket, object or session
                        // becomes a 404 error body; any other exception becomes a 500.
                        int code = e is KeyNotFoundException ? 404 : 500;
                        Send(context.Response, code, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = e.Message } });
                    }
                }

                // Closing the response sends what Send wrote to the client.
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            // The raw path is split before it is unescaped, so an escaped slash stays inside one
            // segment. For example, "/storage/v1/b/gcs/o/dir%2Fa.bin" gives seven segments, and
            // the last one is "dir/a.bin".
            var segments = request.RawUrl.Split('?')[0].Split('/').Select(Uri.UnescapeDataString).ToArray();
            var raw = new MemoryStream();
            (request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream).CopyTo(raw);
            // The body is read whole and decompressed first if the client sent it gzip-encoded.
            var body = Encoding.UTF8.GetString(raw.ToArray());
            if (path == "/token")
            {
                // Any request to /token gets the same bearer token; nothing about the caller is
                // checked.
                Send(response, 200, new JObject { ["access_token"] = "token", ["token_type"] = "Bearer", ["expires_in"] = 3600 });
            }
            else if (path.StartsWith("/upload/storage/v1/b/"))
            {
                // Starts a resumable upload. In "/upload/storage/v1/b/gcs/o", segments[5] is the
                // bucket. The object name comes from the "name" query value or else from the JSON
                // body, and the Location header gives the session URL that later chunks go to.
                var id = Guid.NewGuid().ToString("N");
                _sessions[id] = Tuple.Create(segments[5], request.QueryString["name"] ?? JObject.Parse(body).Value<string>("name"), new MemoryStream());
                response.AddHeader("Location", Endpoint + "session/" + id);
                Send(response, 200, null);
            }
            else if (path.StartsWith("/session/"))
            {
                var session = _sessions[segments[2]];
                var bytes = raw.ToArray();
                var range = Regex.Match(request.Headers["Content-Range"] ?? "bytes */0", @"bytes (\*|(\d+)-\d+)/(\*|\d+)");
                session.Item3.Write(bytes, 0, bytes.Length);
                // Chunks are appended in arrival order and their offsets are not checked. The
                // object is stored once the stated total equals the number of bytes received.
                if (range.Groups[3].Value != "*" && long.Parse(range.Groups[3].Value) == session.Item3.Length)
                {
                    _buckets[session.Item1][session.Item2] = session.Item3.ToArray();
                    Send(response, 200, Describe(session.Item2, session.Item3.Length));
                }
                else
                {
                    // A 308 answer reports the bytes held so far; after 262144 bytes the header
                    // reads "bytes=0-262143".
                    response.AddHeader("Range", "bytes=0-" + (session.Item3.Length - 1));
                    Send(response, 308, null);
                }
            }
            else if (segments.Length == 4)
            {
                if (request.HttpMethod == "POST")
                {
                    var name = JObject.Parse(body).Value<string>("name");
                    _buckets[name] = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                }

                Send(response, 200, List("items", _buckets.Keys.Select(x => new JObject { ["name"] = x })));
            }
            else if (segments.Length == 5)
            {
                // The lookup comes before any delete, so a missing bucket gives a 404 even for
                // DELETE. A DELETE removes the bucket together with its objects.
                var objects = _buckets[segments[4]];
                if (request.HttpMethod == "DELETE")
                {
                    _buckets.Remove(segments[4]);
                }

                Send(response, request.HttpMethod == "DELETE" ? 204 : 200, new JObject { ["name"] = segments[4] });
            }
            else if (segments.Length == 6)
            {
                var prefix = request.QueryString["prefix"] ?? string.Empty;
                var delimiter = request.QueryString["delimiter"];
                var names = _buckets[segments[4]].Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                // The delimiter search starts after the prefix. With prefix "dir/" and delimiter
                // "/", "dir/b.bin" has no further "/" and is listed as an item, while
                // "dir/sub/a.bin" is cut at index 7 and becomes the prefix "dir/sub/".
                Func<string, int> cut = x => delimiter == null ? -1 : x.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                var result = List("items", names.Where(x => cut(x) < 0).Select(x => Describe(x, _buckets[segments[4]][x].Length)));
                // Merge puts items and prefixes into one object; each is left out when it is
                // empty.
                result.Merge(List("prefixes", names.Where(x => cut(x) >= 0).Select(x => x.Substring(0, cut(x) + 1)).Distinct().Select(x => (JToken)x)));
                Send(response, 200, result);
            }
            else
            {
                var objects = _buckets[segments[4]];
                // segments[6] is the object name. A missing bucket or object throws here and so
                // becomes a 404.
                var data = objects[segments[6]];
                if (segments.Length > 7)
                {
                    // In a longer path, segment 9 is the destination bucket and segment 11 the
                    // destination name. The destination gets the same byte array as the source.
                    _buckets[segments[9]][segments[11]] = data;
                    Send(response, 200, Describe(segments[11], data.Length));
                }
                else if (request.HttpMethod == "DELETE")
                {
                    objects.Remove(segments[6]);
                    Send(response, 204, null);
                }
                else if (request.QueryString["alt"] == "media")
                {
                    var range = Regex.Match(request.Headers["Range"] ?? "bytes=0-", @"bytes=(\d+)-(\d*)");
                    long from = long.Parse(range.Groups[1].Value);
                    // "bytes=1000-" reads from 1000 to the last byte. The end is clamped to the
                    // data, so "bytes=0-262143" on a 100-byte object returns bytes 0 to 99.
                    long to = range.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), data.Length - 1) : data.Length - 1;
                    // The status is 206 only when the request carried a Range header.
                    response.StatusCode = request.Headers["Range"] == null ? 200 : 206;
                    response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
                }
                else
                {
                    Send(response, 200, Describe(segments[6], data.Length));
                }
            }
        }

        private static JObject Describe(string name, long size)
        {
            // The size is written as a decimal string.
            return new JObject { ["kind"] = "storage#object", ["name"] = name, ["size"] = size.ToString() };
        }

        private static JObject List(string name, IEnumerable<JToken> items)
        {
            var array = new JArray(items);
            // A list with no items gives an empty object, so the property is absent rather than an
            // empty array.
            return array.Count == 0 ? new JObject() : new JObject { [name] = array };
        }

        private static void Send(HttpListenerResponse response, int status, JObject json)
        {
            // When json is null, only the status is sent, with no body or content type.
            response.StatusCode = status;
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
