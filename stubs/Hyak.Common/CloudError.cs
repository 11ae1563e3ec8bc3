// Stands in for Microsoft.Azure.Common (Hyak.Common, the runtime of the classic Azure Service
// Management SDK), which no registry serves.

namespace Hyak.Common
{
    public class CloudError
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
