using System;
using System.Diagnostics;

namespace Replay.Common.Implementation.Diagnostics
{
   /// <summary>
   /// Runs a public static method with string arguments in a new process.
   /// </summary>
   public interface IOutOfProcRunner
   {
      Process CallMethodOutOfProcess(Type type, string methodName, string[] arguments);
   }
}
