/*
 * Holds the WMI object returned for one BCD element and reads its Type, ObjectId and Id properties
 * afresh on each access. Subclasses add typed readers for their own value property.
 */
using System.Management;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdElement : IBcdElement
    {
        internal BcdElement(ManagementBaseObject wmiBaseObject)
        {
            WmiProperties = wmiBaseObject;
        }

        public ManagementBaseObject WmiProperties { get; private set; }

        public uint ElementType => (uint) WmiProperties["Type"];

        public string ObjectId => WmiProperties["ObjectId"].ToString();

        public string Id => WmiProperties["Id"].ToString();
    }
}
