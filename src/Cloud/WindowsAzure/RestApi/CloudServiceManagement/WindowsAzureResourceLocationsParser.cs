/*
 * Turns a namespaced locations XML document into a list of location records. The text is loaded
 * into an XDocument, and a namespace manager binds the fixed prefix to the schema namespace. Every
 * Location element is then visited in document order. For each one, its Name child is read and
 * reused in a second, document-wide XPath query that collects the role size values under that
 * named location. Null or empty input returns an empty list without parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public static class WindowsAzureResourceLocationsParser
    {
        private const string Name = "Name";
        private const string Prefix = "prefix";
        /// <summary>
        /// The {0} slot receives a location name, and the query starts at the document root, so two
        /// Location elements with the same Name both feed their role sizes into each record.
        /// </summary>
        private const string RoleSizePath = "//prefix:Locations/prefix:Location[prefix:Name='{0}']/prefix:ComputeCapabilities/prefix:VirtualMachinesRoleSizes/prefix:RoleSize";
        private const string ServiceLocationsPath = "//prefix:Locations/prefix:Location";

        /// <exception cref="ArgumentNullException" />
        /// <exception cref="ArgumentException" />
        /// <exception cref="XmlException" />
        /// <exception cref="InvalidOperationException" />
        public static IEnumerable<WindowsAzureResourceLocationInfo> Parse(string xmlContent)
        {
            var locationsList = new List<WindowsAzureResourceLocationInfo>();
            if(String.IsNullOrEmpty(xmlContent)) { return locationsList; }

            XmlReader reader;
            XDocument document;
            using(var stringReader = new StringReader(xmlContent))
            {
                reader = XmlReader.Create(stringReader);
                document = XDocument.Load(reader);
            }

            XmlNamespaceManager namespaceMgr = null;
            // The manager is built on the reader's name table; if no table is available, no query
            // runs and the list stays empty.
            if(reader.NameTable != null) { namespaceMgr = new XmlNamespaceManager(reader.NameTable); }

            if(namespaceMgr != null)
            {
                namespaceMgr.AddNamespace(Prefix, "http://schemas.microsoft.com/windowsazure");
                var serviceLocations = document.XPathSelectElements(ServiceLocationsPath, namespaceMgr);
                foreach(var serviceLocation in serviceLocations)
                {
                    var name = XName.Get(Name, "http://schemas.microsoft.com/windowsazure");
                    // Single throws InvalidOperationException when a Location has no Name child in
                    // the schema namespace, or more than one.
                    var nameElement = serviceLocation.Elements(name).Single();
                    var serviceLocationName = nameElement.Value;
                    var roleSizeElements = document.XPathSelectElements(string.Format(CultureInfo.InvariantCulture, RoleSizePath, serviceLocationName), namespaceMgr);
                    var serviceLocationInfo = new WindowsAzureResourceLocationInfo
                    {
                        Name = serviceLocationName,
                        VirtualMachinesRoleSizes = roleSizeElements.Select(element => element.Value).ToList()
                    };
                    locationsList.Add(serviceLocationInfo);
                }
            }

            return locationsList;
        }
    }
}
