namespace Replay.Common.Implementation.OfflineRegistry
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32;

    /// <summary>
    /// Native methods for ADVAPI Registry
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    internal static class ADVAPINativeMethods
    {
        /// <summary>
        /// Loads registry subkey information from a file into a subkey
        /// </summary>
        /// <param name="hKey">
        /// The key in which to load the subkey.
        /// </param>
        /// <param name="lpSubKey">
        /// The name of the key to load.
        /// </param>
        /// <param name="lpFile">
        /// The file that registry information is loaded from.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// Loads an application registry hive into the calling application
        /// and returns a handle that the caller can use in operations such as RegSetValueEx, RegQueryValueEx, and RegFlushKey
        /// </summary>
        /// <param name="lpFile">The path of the file to open</param>
        /// <param name="phkResult">Handle that will represent the root key of the hive</param>
        /// <param name="samDesired">An ACE that specifies the access rights for the key</param>
        /// <param name="dwOptions">It is reserved and must be zero.</param>
        /// <returns>Zero on success; otherwise, an error code.</returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegLoadAppKey(string lpFile, out UIntPtr phkResult, RegSam samDesired, RegOption dwOptions);

        /// <summary>
        /// Creates the specified registry key. 
        /// If the key already exists, the function opens it.
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key.
        /// </param>
        /// <param name="lpSubKey">
        /// A string containing the name of the key this function creates or opens.
        /// </param>
        /// <param name="reserved">
        /// reserved, must be 0
        /// </param>
        /// <param name="lpClass">
        /// class
        /// </param>
        /// <param name="dwOptions">
        /// options
        /// </param>
        /// <param name="samDesired">
        /// desired access
        /// </param>
        /// <param name="lpSecurityAttributes">
        /// security attributes
        /// </param>
        /// <param name="phkResult">
        /// reg key results
        /// </param>
        /// <param name="lpdwDisposition">
        /// disposition
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegCreateKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            int reserved,
            string lpClass,
            RegOption dwOptions,
            RegSam samDesired,
            UIntPtr lpSecurityAttributes,
            out UIntPtr phkResult,
            out RegResult lpdwDisposition);

        /// <summary>
        /// Sets the data and type of a specified value under a registry key. 
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key. 
        /// </param>
        /// <param name="lpValueName">
        /// The name of the value to be set.
        /// </param>
        /// <param name="reserved">
        /// reserved
        /// </param>
        /// <param name="dwType">
        /// A flag that specifies the type of information pointed to by the lpData parameter.
        /// </param>
        /// <param name="lpData">
        /// A pointer to a buffer that contains the data to be stored with the specified value name.
        /// </param>
        /// <param name="cbData">
        /// The size of the information pointed to by the lpData parameter, in bytes. 
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegSetValueEx(
            UIntPtr hKey,
            string lpValueName,
            int reserved,
            RegistryValueKind dwType,
            byte[] lpData,
            int cbData);

        /// <summary>
        /// Releases a handle to the specified registry key.
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key to be closed.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Opens the specified registry key.
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key.
        /// </param>
        /// <param name="subKey">
        /// The name of the registry subkey as a string that is not case sensitive.
        /// </param>
        /// <param name="ulOptions">
        /// It is reserved and must be zero.
        /// </param>
        /// <param name="samDesired">
        /// Desired access mask as RegSam.
        /// </param>
        /// <param name="hkResult">
        /// The key that is opened.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            int ulOptions,
            RegSam samDesired,
            out UIntPtr hkResult);

        /// <summary>
        /// Deletes a subkey
        /// </summary>
        /// <param name="hKey">The key that contains the subkey to delete</param>
        /// <param name="lpSubKey">the name of the subkey</param>
        /// <param name="samDesired">registry access flags</param>
        /// <param name="reserved">reserved parameter - must be zero</param>
        /// <returns>Zero on success; otherwise, an error code.</returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            RegSam samDesired,
            uint reserved);

        /// <summary>
        /// Recursively deletes a key and all of its subkeys and values.
        /// </summary>
        /// <param name="hKey">
        /// An open key. The key must be opened with the KEY_WOW64_32KEY or KEY_WOW64_64KEY access right.
        /// </param>
        /// <param name="lpSubKey">
        /// The name of the key to be deleted.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteTree(
            UIntPtr hKey,
            string lpSubKey);

        /// <summary>
        /// Enumerates the subkeys of the specified open registry key. 
        /// </summary>
        /// <param name="hkey">
        /// A handle to an open registry key.
        /// </param>
        /// <param name="index">
        /// The index of the subkey to retrieve.
        /// </param>
        /// <param name="lpName">
        /// A buffer that receives the name of the subkey, as a null-terminated string.
        /// </param>
        /// <param name="lpcName">
        /// A pointer to a variable that specifies the size of the buffer specified by the lpName parameter, in characters.
        /// </param>
        /// <param name="reserved">
        /// reserved
        /// </param>
        /// <param name="lpClass">
        /// reserved
        /// </param>
        /// <param name="lpcClass">
        /// reserved
        /// </param>
        /// <param name="lpftLastWriteTime">
        /// An out pointer to a variable that receives the last write time.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegEnumKeyEx(
            UIntPtr hkey,
            uint index,
            StringBuilder lpName,
            ref uint lpcName,
            int reserved,
            ref IntPtr lpClass,
            ref IntPtr lpcClass,
            out long lpftLastWriteTime);

        /// <summary>
        /// Saves a copy of the specified key to a file
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key.
        /// </param>
        /// <param name="lpFile">
        /// The name of the file
        /// </param>
        /// <param name="lpSecurityAttributes">
        /// A pointer to a SECURITY_ATTRIBUTES structure that specifies the security attributes of the file
        /// </param>
        /// <param name="flags">
        /// Additional save options.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegSaveKeyEx(
            UIntPtr hKey,
            string lpFile,
            IntPtr lpSecurityAttributes,
            uint flags);

        /// <summary>
        /// Unloads the specified registry key and its subkeys from the registry.
        /// </summary>
        /// <param name="hKey">
        /// A handle to an open registry key.
        /// </param>
        /// <param name="lpSubKey">
        /// The name of the registry key to be unloaded.
        /// </param>
        /// <returns>
        /// Zero on success; otherwise, an error code.
        /// </returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegUnLoadKey(
            UIntPtr hKey,
            string lpSubKey);
    }
}
