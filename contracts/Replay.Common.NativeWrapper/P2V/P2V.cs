using System.Runtime.InteropServices;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.NativeWrapper.P2V
{
    /// <summary>
    /// The product's native helpers for a restored Windows system mounted offline (P2V.dll):
    /// storage drivers for the virtual hardware and registry settings in its SYSTEM hive.
    /// operatingSystemPath is the Windows folder under mountPoint. Each export returns an HRESULT;
    /// a failure throws.
    /// </summary>
    public static class P2V
    {
        private const string Library = "P2V.dll";

        public static void InstallVirtualIdeDriver(string mountPoint, string operatingSystemPath)
        {
            Marshal.ThrowExceptionForHR(NativeInstallVirtualIdeDriver(mountPoint, operatingSystemPath));
        }

        public static void InstallVirtualScsiDriver(string mountPoint, string operatingSystemPath, OperatingSystemFamily operatingSystemFamily, bool is64Bit,
            StorageBusType busType)
        {
            Marshal.ThrowExceptionForHR(NativeInstallVirtualScsiDriver(mountPoint, operatingSystemPath, (int)operatingSystemFamily, is64Bit, (int)busType));
        }

        /// <summary>The restored system stops on a blue screen instead of rebooting.</summary>
        public static void SetHaltOnBlueScreen(string mountPoint, string operatingSystemPath)
        {
            Marshal.ThrowExceptionForHR(NativeSetHaltOnBlueScreen(mountPoint, operatingSystemPath));
        }

        /// <summary>The restored system brings every disk online (SAN policy OnlineAll).</summary>
        public static void SetSanPolicyOnlineAll(string mountPoint, string operatingSystemPath)
        {
            Marshal.ThrowExceptionForHR(NativeSetSanPolicyOnlineAll(mountPoint, operatingSystemPath));
        }

        /// <summary>Drops the source machine's disk entries from the restored registry.</summary>
        public static void CleanupDisksInRegistry(string mountPoint, string operatingSystemPath)
        {
            Marshal.ThrowExceptionForHR(NativeCleanupDisksInRegistry(mountPoint, operatingSystemPath));
        }

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "InstallVirtualIdeDriver")]
        private static extern int NativeInstallVirtualIdeDriver(string mountPoint, string operatingSystemPath);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "InstallVirtualScsiDriver")]
        private static extern int NativeInstallVirtualScsiDriver(string mountPoint, string operatingSystemPath, int operatingSystemFamily,
            [MarshalAs(UnmanagedType.Bool)] bool is64Bit, int busType);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "SetHaltOnBlueScreen")]
        private static extern int NativeSetHaltOnBlueScreen(string mountPoint, string operatingSystemPath);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "SetSanPolicyOnlineAll")]
        private static extern int NativeSetSanPolicyOnlineAll(string mountPoint, string operatingSystemPath);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "CleanupDisksInRegistry")]
        private static extern int NativeCleanupDisksInRegistry(string mountPoint, string operatingSystemPath);
    }
}
