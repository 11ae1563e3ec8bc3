// Template of the program OutOfProcRunner compiles to call one public static method in a new
// process. It is embedded in the library as a resource, not compiled into it. OutOfProcRunner
// replaces the placeholders in braces: the method call with its string arguments, the
// application and product names, and the type and method names.
using System;
using System.Reflection;
using Replay.Logging;

[assembly: AssemblyTitle("{APPLICATIONNAME} out-of-process host")]
[assembly: AssemblyProduct("{PRODUCTNAME}")]

namespace Replay.Common.Implementation.Diagnostics.OutOfProcHost
{
   internal static class Program
   {
      private static int Main()
      {
         ILogger logger = LoggerFactory.Instance.GetLogger("OutOfProcHost");
         try
         {
            logger.Info("Calling {TYPENAME}.{METHODNAME} out of process");
            {METHOD CALL GOES HERE}
            logger.Info("{TYPENAME}.{METHODNAME} returned");
            return 0;
         }
         catch (Exception e)
         {
            logger.ErrorException(e, "{TYPENAME}.{METHODNAME} failed");
            return 1;
         }
      }
   }
}
