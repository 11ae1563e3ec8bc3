/*
 * Reads an object list element. The Ids property is cast with "as", so a value that is not a
 * string array gives null instead of an exception.
 */
using System.Collections.Generic;
using System.Management;
using Replay.Common.Contracts.WmiApi.BootConfiguration;

#pragma warning disable 1591
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BcdObjectListElement : BcdElement, IBcdObjectListElement
    {
        internal BcdObjectListElement(ManagementBaseObject wmiBaseObject) : base(wmiBaseObject)
        {
        }

        public IEnumerable<string> ObjectIds => WmiProperties["Ids"] as string[];
    }
}
