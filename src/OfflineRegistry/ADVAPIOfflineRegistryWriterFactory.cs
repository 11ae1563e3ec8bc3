/*
 * Supplies the factory for the writer type built here, so callers holding the factory interface
 * get that writer.
 */
namespace Replay.Common.Implementation.OfflineRegistry
{
   using System.Diagnostics.CodeAnalysis;

   using global::Replay.Common.Contracts.OfflineRegistry;

   [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "ADVAPI", Justification = "This is a offline registry library name")]
   public class ADVAPIOfflineRegistryWriterFactory : IOfflineRegistryWriterFactory
   {
      public IOfflineRegistryWriter Create(uint majorSystemVersion, uint minorSystemVersion)
      {
         // Both version arguments are ignored here; the writer is built with no arguments.
         return new ADVAPIOfflineRegistryWriter();
      }
   }
}
