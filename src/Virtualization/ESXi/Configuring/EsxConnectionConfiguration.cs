/*
 * Serializable data contract holding two ESX connection timeouts. The constructor sets them to ten
 * minutes and six seconds.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.Virtualization.ESXi.Configuring
{
	/// <summary>
	/// Class that describes main configuration properties for ESX Connection.
	/// </summary>
	[DataContract(Name = "esxConnectionConfiguration", Namespace = "http://backupvendor.example/management/api/2010/05")]
	[Serializable]
	public class EsxConnectionConfiguration
	{
		/// <summary>
		/// DataContractSerializer does not run constructors, so a payload missing a member leaves
		/// it at TimeSpan.Zero instead of these defaults.
		/// </summary>
		public EsxConnectionConfiguration()
		{
			VimServiceTimeout = TimeSpan.FromMinutes(10);
			VimServiceGetInfoTimeout = TimeSpan.FromSeconds(6); 
		}

		[DataMember(Name = "vimServiceTimeout")]
		public TimeSpan VimServiceTimeout { get; set; }

		[DataMember(Name = "vimServiceGetInfoTimeout")]
		public TimeSpan VimServiceGetInfoTimeout { get; set; }
	}
}
