/*
 * Holds the vMotion NIC type name and a list of disabled adapter names that starts empty.
 */
using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
  public class VmotionConfiguration
  {
    public const string VmotionNicType = "vmotion";

    public VmotionConfiguration()
    {
      DisabledAdapters = new List<string>();
    }

    public IList<string> DisabledAdapters { get; private set; }
  }
}
