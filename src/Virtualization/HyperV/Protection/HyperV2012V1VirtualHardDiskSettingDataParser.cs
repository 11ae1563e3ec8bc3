/*
 * Turns a Hyper-V virtual hard disk setting data instance, given as an embedded-instance XML
 * string, into a VirtualHardDiskInfo. Parse loads the string into the _doc field and checks the
 * root class name. Every private helper then queries that document by property name, so they only
 * work after Parse has set it. A missing, repeated or malformed required value ends in an
 * exception rather than a default.
 */
using System;
using System.Globalization;
using System.Xml;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.Virtualization.HyperV.Protection.V2012;

namespace Replay.Common.Implementation.Virtualization.HyperV.Protection
{
	public class HyperV2012V1VirtualHardDiskSettingDataParser
	{
		private XmlDocument _doc;

		public VirtualHardDiskInfo Parse(string embeddedInstance)
		{
			_doc = new XmlDocument();
			_doc.LoadXml(embeddedInstance);

			XmlNodeList embeddedInstanceAttributesNodes = _doc.SelectNodes("/INSTANCE/@CLASSNAME");

			// The root INSTANCE element must carry exactly one CLASSNAME attribute; none or
			// several are rejected.
			if (embeddedInstanceAttributesNodes == null
				|| embeddedInstanceAttributesNodes.Count != 1)
			{
				throw new FormatException();
			}

			if (embeddedInstanceAttributesNodes[0].Value != "Msvm_VirtualHardDiskSettingData")
			{
				throw new FormatException("Unrecognized virtual hard disk setting data.");
			}

			// Type is read first because the parent path rule depends on it. Path, Type and
			// MaxInternalSize are required, while ParentPath and VirtualDiskId may be absent.
			VirtualHardDiskType virtualHardDiskType = ParseVirtualHardDiskType();
			string path = ParseStringSingleNode("Path");
			string parentPath = ParentParentPath(virtualHardDiskType);
			long maxInternalSize = ParseLongSingleNode("MaxInternalSize");
			Guid virtualDiskId = ParseVirtualDiskId();

			return new VirtualHardDiskInfo(path, parentPath, maxInternalSize, virtualHardDiskType, virtualDiskId);
		}

		private VirtualHardDiskType ParseVirtualHardDiskType()
		{
			// NumberStyles.None accepts digits only, so a sign or whitespace fails here. The cast
			// accepts any int, so values outside the three kinds are rejected below.
			var type = (VirtualHardDiskType)ParseIntSingleNode("Type", NumberStyles.None);

			if (type != VirtualHardDiskType.Differencing
				&& type != VirtualHardDiskType.Fixed
				&& type != VirtualHardDiskType.Dynamic)
			{
				throw new FormatException("Unrecognized virtual hard disk type.");
			}

			return type;
		}

		private string ParentParentPath(VirtualHardDiskType diskType)
		{
			string path = string.Empty;

			// An absent ParentPath leaves an empty string, which is allowed unless the disk is
			// differencing.
			if (IsNodeHasValue("ParentPath"))
			{
				path = ParseStringSingleNode("ParentPath");
			}

			if (diskType == VirtualHardDiskType.Differencing && string.IsNullOrEmpty(path))
			{
				throw new FormatException("Parent path must be set for differencing disk.");
			}
			
			return path;
		}

		private string ParseStringSingleNode(string name)
		{
			return SelectSingleNode(name).Value;
		}

		private Guid ParseVirtualDiskId()
		{
			if (!IsNodeHasValue("VirtualDiskId"))
			{
				return Guid.Empty;
			}

			XmlNode node = SelectSingleNode("VirtualDiskId");
			return Guid.Parse(node.Value);
		}

		private long ParseLongSingleNode(string name)
		{
			XmlNode node = SelectSingleNode(name);
			return long.Parse(node.Value, CultureInfo.InvariantCulture);
		}

		private int ParseIntSingleNode(string name, NumberStyles numberStyles = NumberStyles.Integer)
		{
			XmlNode node = SelectSingleNode(name);
			return int.Parse(node.Value, numberStyles, CultureInfo.InvariantCulture);
		}

		private bool IsNodeHasValue(string name)
		{
			// Counts matches without the single-node check, so a repeated property counts as
			// present and then fails in SelectSingleNode.
			return SelectNodes(name).Count != 0;
		}

		private XmlNode SelectSingleNode(string name)
		{
			XmlNodeList nodes = SelectNodes(name);

			if (nodes == null || nodes.Count != 1)
			{
				throw new FormatException("Unable to parse virtual hard disk settings data. Cannot select single node '" + name + "'.");
			}

			return nodes[0];
		}

		private XmlNodeList SelectNodes(string name)
		{
			// For "Path" this is //PROPERTY[@NAME = 'Path']/VALUE/child::text(). An empty VALUE
			// has no text node and so counts as absent.
			string xPathExpression = "//PROPERTY[@NAME = '" + name + "']/VALUE/child::text()";
			return _doc.SelectNodes(xPathExpression);
		}
	}
}
