/*
 * Extends the policy service proxy so that each outgoing SOAP message carries a vcSessionCookie
 * header; its empty namespace and XmlText attribute write the cookie as bare element text, taken
 * from VCenterSessionCookie at send time.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;

// ReSharper disable once CheckNamespace; these namespaces are more concise
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
	[XmlRoot("vcSessionCookie", Namespace = "")]
	public class PbmSessionCookie : SoapHeader
	{
		[XmlText(typeof(string))]
		public string VCSessionCookie { get; set; }
	}

	public class PbmServiceInternal : SpbmProxyService.PbmService
	{
		public PbmSessionCookie VCenterSessionCookie { get; set; }

		protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
		{
			message.Headers.Add(VCenterSessionCookie);
			return base.GetWriterForMessage(message, bufferSize);
		}
	}
}
