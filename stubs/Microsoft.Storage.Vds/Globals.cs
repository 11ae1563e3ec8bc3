// Stand-in for Microsoft.Storage.Vds.Globals of the VDS interop library: its switch for the
// library's mock service. The stand-in has only its in-memory service, whatever the switch says.
namespace Microsoft.Storage.Vds
{
    public static class Globals
    {
        public static bool IsMockVdsAvailable { get; set; }
    }
}
