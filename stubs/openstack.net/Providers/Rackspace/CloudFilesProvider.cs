// Stands in for openstack.net (the OpenStack / Rackspace SDK, in the fork the product used),
// which no registry serves.
// The object store is in memory, one for the process: containers of named objects. As Swift does,
// listings are sorted by name and filtered by prefix ("path" in the fork), a container with
// objects can't be deleted, a missing container or object is ItemNotFoundException, a "Range"
// header reads part of an object, and a large object is uploaded as numbered segments that
// CommitObject joins in number order. Progress callbacks get the running byte count.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JSIStudios.SimpleRESTServices.Client.Json;
using net.openstack.Core.Domain;
using net.openstack.Core.Exceptions;
using net.openstack.Core.Exceptions.Response;

namespace net.openstack.Providers.Rackspace
{
    public class CloudFilesProvider
    {
        private static readonly Dictionary<string, SortedDictionary<string, ContainerObject>> _containers = new Dictionary<string, SortedDictionary<string, ContainerObject>>();
        private static readonly Dictionary<string, byte[]> _data = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, SortedDictionary<int, byte[]>> _segments = new Dictionary<string, SortedDictionary<int, byte[]>>();

        /// <summary>
        /// All four arguments are ignored and no request is made. Every instance reads and writes
        /// the same static in-memory store, unlike openstack.net, which authenticates and calls the
        /// Swift endpoint of the region.
        /// </summary>
        public CloudFilesProvider(CloudIdentity defaultIdentity, string defaultRegion, CloudIdentityProvider identityProvider, JsonRestServices restService)
        {
        }

        /// <summary>
        /// These timeouts and LargeFileBatchThreshold are stored but never read here. In
        /// openstack.net, CreateObject uploads a stream longer than LargeFileBatchThreshold as
        /// segments, which CreateObject here never does.
        /// </summary>
        public TimeSpan ServerTimeout { get; set; }

        public TimeSpan StreamingTimeout { get; set; }

        public long LargeFileBatchThreshold { get; set; }

        public IEnumerable<Container> ListContainers()
        {
            lock (_containers)
            {
                return _containers.OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => new Container { Name = x.Key, Count = x.Value.Count, Bytes = x.Value.Values.Sum(o => o.Bytes) }).ToList();
            }
        }

        public void CreateContainer(string container)
        {
            lock (_containers)
            {
                if (!_containers.ContainsKey(container))
                {
                    _containers[container] = new SortedDictionary<string, ContainerObject>(StringComparer.Ordinal);
                }
            }
        }

        public void DeleteContainer(string container)
        {
            lock (_containers)
            {
                if (Objects(container).Count > 0)
                {
                    throw new ContainerNotEmptyException("The container " + container + " is not empty.");
                }

                _containers.Remove(container);
            }
        }

        public IEnumerable<ContainerObject> ListObjects(string container, int? limit = null, string marker = null, string markerEnd = null, string path = null)
        {
            lock (_containers)
            {
                IEnumerable<ContainerObject> items = Objects(container).Values
                    .Where(x => (path == null || x.Name.StartsWith(path, StringComparison.Ordinal))
                        && (marker == null || string.CompareOrdinal(x.Name, marker) > 0)
                        && (markerEnd == null || string.CompareOrdinal(x.Name, markerEnd) < 0));
                return items.Take(limit ?? 10000).ToList();
            }
        }

        /// <summary>
        /// Only Content-Length and Content-Type are returned, where Swift also returns ETag,
        /// Last-Modified and other headers.
        /// </summary>
        public Dictionary<string, string> GetObjectHeaders(string container, string objectName)
        {
            var item = Find(container, objectName);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Content-Length", item.Bytes.ToString(CultureInfo.InvariantCulture) },
                { "Content-Type", item.ContentType }
            };
        }

        public void GetObject(string container, string objectName, Stream outputStream, int chunkSize = 65536, Dictionary<string, string> headers = null, Action<long> progress = null)
        {
            byte[] data;
            lock (_containers)
            {
                Find(container, objectName);
                data = _data[Key(container, objectName)];
            }

            long start = 0, end = data.Length - 1;
            string range;
            if (headers != null && headers.TryGetValue("Range", out range))
            {
                var bounds = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(bounds[0], CultureInfo.InvariantCulture);
                end = Math.Min(end, long.Parse(bounds[1], CultureInfo.InvariantCulture));
            }

            for (long position = start; position <= end; position += chunkSize)
            {
                outputStream.Write(data, (int)position, (int)Math.Min(chunkSize, end + 1 - position));
                progress?.Invoke(Math.Min(end + 1, position + chunkSize) - start);
            }
        }

        /// <summary>
        /// headers is ignored here, whereas openstack.net sends them with the upload request.
        /// </summary>
        public void CreateObject(string container, Stream stream, string objectName, string contentType = null, int chunkSize = 4096, Dictionary<string, string> headers = null, Action<long> progress = null)
        {
            var data = ReadAll(stream, chunkSize, progress);
            Put(container, objectName, data, contentType ?? "application/octet-stream");
        }

        public void CreateObjectSegment(string container, Stream stream, string objectName, int segment, int chunkSize = 4096, Action<long> progress = null)
        {
            var data = ReadAll(stream, chunkSize, progress);
            lock (_containers)
            {
                Objects(container);
                SortedDictionary<int, byte[]> segments;
                if (!_segments.TryGetValue(Key(container, objectName), out segments))
                {
                    _segments[Key(container, objectName)] = segments = new SortedDictionary<int, byte[]>();
                }

                segments[segment] = data;
            }
        }

        public void CommitObject(string container, string objectName)
        {
            lock (_containers)
            {
                SortedDictionary<int, byte[]> segments;
                if (!_segments.TryGetValue(Key(container, objectName), out segments))
                {
                    throw new ItemNotFoundException("No segments of " + objectName);
                }

                _segments.Remove(Key(container, objectName));
                Put(container, objectName, segments.Values.SelectMany(x => x).ToArray(), "application/octet-stream");
            }
        }

        public void CopyObject(string sourceContainer, string sourceObjectName, string destinationContainer, string destinationObjectName)
        {
            lock (_containers)
            {
                var item = Find(sourceContainer, sourceObjectName);
                Put(destinationContainer, destinationObjectName, _data[Key(sourceContainer, sourceObjectName)], item.ContentType);
            }
        }

        public void DeleteObject(string container, string objectName)
        {
            lock (_containers)
            {
                Find(container, objectName);
                Objects(container).Remove(objectName);
                _data.Remove(Key(container, objectName));
            }
        }

        public void DeleteObjects(string container, IEnumerable<string> objects)
        {
            lock (_containers)
            {
                foreach (var objectName in objects)
                {
                    Objects(container).Remove(objectName);
                    _data.Remove(Key(container, objectName));
                }
            }
        }

        private static byte[] ReadAll(Stream stream, int chunkSize, Action<long> progress)
        {
            var output = new MemoryStream();
            var buffer = new byte[Math.Max(1, chunkSize)];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                progress?.Invoke(output.Length);
            }

            return output.ToArray();
        }

        private static void Put(string container, string objectName, byte[] data, string contentType)
        {
            lock (_containers)
            {
                Objects(container)[objectName] = new ContainerObject { Name = objectName, Bytes = data.Length, ContentType = contentType };
                _data[Key(container, objectName)] = data;
            }
        }

        private static ContainerObject Find(string container, string objectName)
        {
            ContainerObject item;
            if (!Objects(container).TryGetValue(objectName, out item))
            {
                throw new ItemNotFoundException("The object " + objectName + " was not found.");
            }

            return item;
        }

        private static SortedDictionary<string, ContainerObject> Objects(string container)
        {
            SortedDictionary<string, ContainerObject> objects;
            if (!_containers.TryGetValue(container, out objects))
            {
                throw new ItemNotFoundException("The container " + container + " was not found.");
            }

            return objects;
        }

        private static string Key(string container, string objectName)
        {
            return container + "\n" + objectName;
        }
    }
}
