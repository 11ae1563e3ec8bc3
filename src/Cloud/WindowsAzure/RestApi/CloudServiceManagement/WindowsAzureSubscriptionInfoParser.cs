/*
 * Reads four subscription counters from a namespaced subscription XML document: the core and
 * hosted service maxima and their current counts. The text is loaded into an XDocument, and the
 * prefix is bound to the schema namespace through a manager built on the reader's name table. Each
 * counter is fetched with its own XPath query under Subscription. Values are parsed as Int32 with
 * the invariant culture, so the result does not depend on the thread's culture. Null or empty
 * input returns a fresh info object without parsing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public static class WindowsAzureSubscriptionInfoParser
    {
        /// <exception cref="ArgumentNullException" />
        /// <exception cref="ArgumentException" />
        /// <exception cref="XmlException" />
        /// <exception cref="InvalidOperationException" />
        /// <exception cref="FormatException" />
        /// <exception cref="OverflowException" />
        public static AzureSubscriptionUsageInfo Parse(string xmlContent)
        {
            var info = new AzureSubscriptionUsageInfo();
            if(string.IsNullOrEmpty(xmlContent)) { return info; }

            const string uriNamespace = "http://schemas.microsoft.com/windowsazure";
            const string prefix = "prefix";
            XmlReader reader;
            XDocument document;
            using(var stringReader = new StringReader(xmlContent))
            {
                reader = XmlReader.Create(stringReader);
                document = XDocument.Load(reader);
            }

            XmlNamespaceManager namespaceMgr = null;
            if(reader.NameTable != null) { namespaceMgr = new XmlNamespaceManager(reader.NameTable); }

            if(namespaceMgr != null)
            {
                namespaceMgr.AddNamespace(prefix, uriNamespace);
                // XPathSelectElement returns the first match, so if several Subscription elements
                // exist, only the first one's counters are used.
                var maximumCoresResultElement = document.XPathSelectElement(string.Format(CultureInfo.InvariantCulture, "//{0}:Subscription/{0}:MaxCoreCount", prefix), namespaceMgr);
                var currentCoresResultElement = document.XPathSelectElement(string.Format(CultureInfo.InvariantCulture, "//{0}:Subscription/{0}:CurrentCoreCount", prefix), namespaceMgr);
                var maximumCloudServicesResultElement = document.XPathSelectElement(string.Format(CultureInfo.InvariantCulture, "//{0}:Subscription/{0}:MaxHostedServices", prefix), namespaceMgr);
                var currentCloudServicesResultElement = document.XPathSelectElement(string.Format(CultureInfo.InvariantCulture, "//{0}:Subscription/{0}:CurrentHostedServices", prefix), namespaceMgr);

                // All four elements are required because each Value is converted before returning.
                // Non-numeric text throws FormatException, and a number outside the Int32 range
                // throws OverflowException; for example, the text 20 becomes 20. The exception
                // propagates, so no partially filled object reaches the caller.
                info.MaxCoreCount = Convert.ToInt32(maximumCoresResultElement.Value, CultureInfo.InvariantCulture);
                info.CurrentCoreCount = Convert.ToInt32(currentCoresResultElement.Value, CultureInfo.InvariantCulture);
                info.MaxCloudServices = Convert.ToInt32(maximumCloudServicesResultElement.Value, CultureInfo.InvariantCulture);
                info.CurrentCloudServices = Convert.ToInt32(currentCloudServicesResultElement.Value, CultureInfo.InvariantCulture);
            }

            return info;
        }
    }
}
