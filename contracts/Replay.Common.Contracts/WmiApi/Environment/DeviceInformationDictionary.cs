using System.Collections.Generic;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// The WMI properties of one device by name, or, for a group, the devices under
    /// <see cref="ChildName"/>.
    /// </summary>
    public class DeviceInformationDictionary : Dictionary<string, object>
    {
        public DeviceInformationDictionary()
        {
        }

        public DeviceInformationDictionary(string name, string childName, IEnumerable<DeviceInformationDictionary> children)
        {
            Name = name;
            ChildName = childName;
            Children = new List<DeviceInformationDictionary>(children);
        }

        public string Name { get; set; }

        public string ChildName { get; }

        public IList<DeviceInformationDictionary> Children { get; }
    }
}
