/*
 * Builds OfflineRegistryWriter instances for the factory interface.
 */
namespace Replay.Common.Implementation.OfflineRegistry
{
   using global::Replay.Common.Contracts.OfflineRegistry;

   public class OfflineRegistryWriterFactory : IOfflineRegistryWriterFactory
   {
      public IOfflineRegistryWriter Create(uint majorSystemVersion, uint minorSystemVersion)
      {
         // The version numbers are later stamped on saved hive files.
         return new OfflineRegistryWriter(majorSystemVersion, minorSystemVersion);
      }
   }
}
