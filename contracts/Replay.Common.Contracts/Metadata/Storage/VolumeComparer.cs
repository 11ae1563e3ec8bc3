using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Volumes are the same when their names are (see <see cref="VolumeName"/>).
    /// </summary>
    public class VolumeComparer : IEqualityComparer<Volume>
    {
        public bool Equals(Volume x, Volume y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null && x.Name == y.Name;
        }

        public int GetHashCode(Volume obj)
        {
            return obj?.Name?.GetHashCode() ?? 0;
        }
    }
}
