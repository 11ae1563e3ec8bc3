/*
 * Reads and changes the Windows automount setting, kept as the NoAutoMount value under the local
 * machine's mount manager service key. The getter opens the key read-only, turns the stored
 * integer straight into a DiskAutoMountState and treats a missing value as Enabled. The setter
 * first reads the current state through that getter and writes a DWORD only when the requested
 * state differs. Both raise a RaidException naming the key path when the key cannot be opened.
 */
using System;
using Microsoft.Win32;

using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning
{
    /// <summary>
    /// This is a utility class to interact with Windows Automount feature.
    /// </summary>
    internal static class DiskAutoMountUtil
    {
        /// <summary>
        /// System path for Automount state
        /// </summary>
        private const string AutoMountRegistryPath = @"SYSTEM\CurrentControlSet\services\mountmgr";

        /// <summary>
        /// Get automount state from registry
        /// </summary>
        public static DiskAutoMountState CurrentAutoMountState
        {
            get
            {
                // Opened read-only (second argument false), so the getter needs no write access to
                // the key.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(AutoMountRegistryPath, false))
                {
                    if (registryKey != null)
                    {
                        object retrievedData = registryKey.GetValue("NoAutoMount");
                        if (retrievedData != null)
                        {
                            // The double cast unboxes first, so the stored value must be a DWORD;
                            // a value of any other registry type makes the unboxing throw
                            // InvalidCastException.
                            return (DiskAutoMountState)(int)retrievedData;
                        }
                        else
                        {
                            // An absent NoAutoMount value counts as automount being on.
                            return DiskAutoMountState.Enabled;
                        }
                    }
                }

                // Reached only when OpenSubKey returned null, meaning the key does not exist.
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.RaidUnableToOpenRegistryPathError, AutoMountRegistryPath));
            }
        }

        /// <summary>
        /// Set automount state in registry
        /// </summary>
        /// <param name="state"></param>
        public static void SetAutoMountState(DiskAutoMountState state)
        {
            // Comparing first avoids a registry write when the state already matches.
            if (CurrentAutoMountState != state)
            {
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(AutoMountRegistryPath))
                {
                    if (registryKey != null)
                    {
                        // The enum's integer value is stored as-is, matching the direct cast the
                        // getter uses when reading.
                        registryKey.SetValue("NoAutoMount", (int)state, RegistryValueKind.DWord);
                        return;
                    }
                }

                // Reached only when CreateSubKey returned null.
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.RaidUnableToOpenRegistryPathError, AutoMountRegistryPath));
            }
        }
    }
}
