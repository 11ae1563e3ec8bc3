/*
 * Reads and writes the mount manager's NoAutoMount registry value under HKLM to report or change
 * whether Windows mounts new volumes automatically. The stored DWORD is cast straight to
 * DiskAutoMountState, so the enum's numbers must match the registry's. Both the getter and
 * SetAutoMountState throw a localized RaidException when the key cannot be opened or created.
 */
namespace Replay.Common.Implementation.OperatingSystem
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Microsoft.Win32;

    using Replay.Common.Contracts.Appliance.Physical.Provisioning;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// AutoMount utils of disks
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Util", Justification = "It's ok")]
    public static class DiskAutoMountUtil
    {
        private const string AutoMountRegistryPath = @"SYSTEM\CurrentControlSet\services\mountmgr";

        /// <summary>
        /// Current AutoMount state
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It's ok")]
        public static DiskAutoMountState CurrentAutoMountState
        {
            get
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(AutoMountRegistryPath))
                {
                    if (registryKey != null)
                    {
                        object keyValue = registryKey.GetValue("NoAutoMount");
                        if (keyValue != null)
                        {
                            // Unboxing to int throws InvalidCastException if the value was stored
                            // as another registry type, such as a string.
                            return (DiskAutoMountState)(int)keyValue;
                        }

                        // The key exists but has no NoAutoMount value, which counts as auto-mount
                        // being on.
                        return DiskAutoMountState.Enabled;
                    }
                }

                // Reached only when OpenSubKey returned null because the key is missing.
                string raidUnableToOpenRegistryPathError = SafeFormatter.Format(
                    OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.RaidUnableToOpenRegistryPathError,
                    AutoMountRegistryPath);
                throw new RaidException(raidUnableToOpenRegistryPathError);
            }
        }

        /// <summary>
        /// Set AutoMount state
        /// </summary>
        /// <param name="state">AutoMount state</param>
        public static void SetAutoMountState(DiskAutoMountState state)
        {
            // This read throws if the key is missing, so the method never reaches CreateSubKey in
            // that case; an equal state skips the write entirely.
            if (CurrentAutoMountState == state)
            {
                return;
            }

            // CreateSubKey opens the key writable, creating it if needed, whereas OpenSubKey in
            // the getter opens it read-only.
            using (var registryKey = Registry.LocalMachine.CreateSubKey(AutoMountRegistryPath))
            {
                if (registryKey != null)
                {
                    registryKey.SetValue("NoAutoMount", (int)state, RegistryValueKind.DWord);
                }
                else
                {
                    string raidUnableToOpenRegistryPathError = SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.RaidUnableToOpenRegistryPathError,
                        AutoMountRegistryPath);
                    throw new RaidException(raidUnableToOpenRegistryPathError);
                }
            }
        }
    }
}
