using System.Xml;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection.V2008
{
    /// <summary>
    /// One key-value pair a guest reports through Msvm_KvpExchangeComponent, read from its
    /// embedded Msvm_KvpExchangeDataItem instance (CIM DTD 2.0 XML): the Name and Data properties.
    /// </summary>
    public class KvpExchangeDataItem
    {
        public KvpExchangeDataItem(string embeddedInstance)
        {
            var document = new XmlDocument();
            document.LoadXml(embeddedInstance);
            Name = Value(document, "Name");
            Data = Value(document, "Data");
        }

        public string Name { get; }

        public string Data { get; }

        private static string Value(XmlDocument document, string name)
        {
            XmlNode node = document.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='" + name + "']/VALUE");
            return node == null ? null : node.InnerText;
        }
    }
}
