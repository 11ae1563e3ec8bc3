using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Queries the global assembly cache through fusion.dll.
    /// </summary>
    public static class AssemblyManagerNativeMethods
    {
        private const int CanofParseDisplayName = 1;
        private const int AsmCacheGac = 2;

        /// <summary>
        /// Whether any version of the assembly with this (partial) display name is in the GAC.
        /// Throws Win32Exception when fusion fails.
        /// </summary>
        public static bool IsAssemblyInstalled(string assemblyName)
        {
            IAssemblyName name;
            var result = CreateAssemblyNameObject(out name, assemblyName, CanofParseDisplayName, IntPtr.Zero);
            if (result < 0)
            {
                throw new Win32Exception(result);
            }

            IAssemblyEnum assemblies;
            result = CreateAssemblyEnum(out assemblies, IntPtr.Zero, name, AsmCacheGac, IntPtr.Zero);
            if (result < 0)
            {
                throw new Win32Exception(result);
            }

            IAssemblyName found;
            return assemblies != null && assemblies.GetNextAssembly(IntPtr.Zero, out found, 0) == 0;
        }

        [DllImport("fusion.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateAssemblyNameObject(out IAssemblyName assemblyName, string displayName, int flags, IntPtr reserved);

        [DllImport("fusion.dll")]
        private static extern int CreateAssemblyEnum(out IAssemblyEnum assemblyEnum, IntPtr reserved, IAssemblyName assemblyName, int flags, IntPtr reserved2);

        [ComImport, Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAssemblyName
        {
        }

        [ComImport, Guid("21B8916C-F28E-11D2-A473-00C04F8EF448"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAssemblyEnum
        {
            [PreserveSig]
            int GetNextAssembly(IntPtr reserved, out IAssemblyName assemblyName, int flags);
        }
    }
}
