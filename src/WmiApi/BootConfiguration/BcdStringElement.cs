/*
 * Reads the string value of a BCD element by calling ToString on the WMI "String" property at each
 * access.
 */
using System.Management;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdStringElement : BcdElement, IBcdStringElement
    {
        internal BcdStringElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public string StringValue => WmiProperties["String"].ToString();
    }
}
