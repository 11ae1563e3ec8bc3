namespace Replay.Common.Implementation.OfflineRegistry
{
   [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
   [System.Diagnostics.DebuggerNonUserCodeAttribute()]
   public class OfflineRegistryLocalization
   {
      private static global::System.Resources.ResourceManager resourceMan;

      private static global::System.Globalization.CultureInfo resourceCulture;

      [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal OfflineRegistryLocalization()
      {
      }

      [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
      public static global::System.Resources.ResourceManager ResourceManager
      {
         get
         {
            if (object.ReferenceEquals(resourceMan, null))
            {
               global::System.Resources.ResourceManager tmp = new global::System.Resources.ResourceManager("Replay.Common.Implementation.OfflineRegistry.OfflineRegistryLocalization", typeof(OfflineRegistryLocalization).Assembly);
               resourceMan = tmp;
            }
            return resourceMan;
         }
      }

      [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
      public static global::System.Globalization.CultureInfo Culture
      {
         get
         {
            return resourceCulture;
         }
         set
         {
            resourceCulture = value;
         }
      }

      public static string OfflineRegistryLibraryCallHasFailedWithWinErrorCode
      {
         get
         {
            return ResourceManager.GetString("OfflineRegistryLibraryCallHasFailedWithWinErrorCode", resourceCulture);
         }
      }

      public static string RegistryHiveFileHasNotBeenFound
      {
         get
         {
            return ResourceManager.GetString("RegistryHiveFileHasNotBeenFound", resourceCulture);
         }
      }
   }
}
