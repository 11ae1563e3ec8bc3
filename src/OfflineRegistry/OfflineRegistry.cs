namespace Replay.Common.Implementation.OfflineRegistry
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Registry methods class
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    internal static class NativeMethods
    {
        /// <summary>
        /// The type is not defined.
        /// </summary>
        public const uint REG_NONE = 0;

        /// <summary>
        /// A null-terminated string. This will be either a Unicode or an ANSI string, depending on whether you use the Unicode or ANSI functions.
        /// </summary>
        public const uint REG_SZ = 1;

        /// <summary>
        /// A null-terminated string that contains unexpanded references to environment variables (for example, "%PATH%"). It will be a Unicode or ANSI string depending on whether you use the Unicode or ANSI functions. To expand the environment variable references,use the ExpandEnvironmentStrings function.
        /// </summary>
        public const uint REG_EXPAND_SZ = 2;

        /// <summary>
        /// Binary data in any form.
        /// </summary>
        public const uint REG_BINARY = 3;

        /// <summary>
        /// A 32-bit number.
        /// </summary>
        public const uint REG_DWORD = 4;

        /// <summary>
        /// A 32-bit number in big-endian format.
        /// </summary>
        public const uint REG_DWORD_BIG_ENDIAN = 5;

        /// <summary>
        /// A null-terminated Unicode string that contains the target path of a symbolic link that was created by calling the RegCreateKeyEx function with REG_OPTION_CREATE_LINK.
        /// </summary>
        public const uint REG_LINK = 6;

        /// <summary>
        /// A sequence of null-terminated strings, terminated by an empty string (\0). The following is an example: String1\0String2\0
        /// </summary>
        public const uint REG_MULTI_SZ = 7;

        /// <summary>
        /// A resource descriptor's hardware-specific resource list format.
        /// </summary>
        public const uint REG_RESOURCE_LIST = 8;

        /// <summary>
        /// A "CM_RESOURCE_LIST" structure that has been extended to include one or more "CM_PARTIAL_RESOURCE_DESCRIPTOR" structures.
        /// </summary>
        public const uint REG_FULL_RESOURCE_DESCRIPTOR = 9;

        /// <summary>
        /// A resource requirements list.
        /// </summary>
        public const uint REG_RESOURCE_REQUIREMENTS_LIST = 10;

        /// <summary>
        /// A 64-bit number.
        /// </summary>
        public const uint REG_QWORD = 11;

        /// <summary>
        /// This API retrieves the version of the offline registry library.
        /// </summary>
        /// <param name="pdwMajorVersion">The library's major version number.</param>
        /// <param name="pdwMinorVersion">The library's minor version number.</param>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern void ORGetVersion(out uint pdwMajorVersion, out uint pdwMinorVersion);

        /// <summary>
        /// This API opens a hive and returns a handle to the hive's base key.
        /// </summary>
        /// <param name="lpHivePath">The path of the hive that the function opens.</param>
        /// <param name="phkResult">A pointer to a ORHKEY variable that receives the handle to the opened key. You must close this handle when no longer needed by calling ORCloseHive.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint OROpenHive(string lpHivePath, out System.IntPtr phkResult);

        /// <summary>
        /// This API creates a hive.
        /// </summary>
        /// <param name="phkResult">A pointer to an ORHKEY variable that receives the handle to the created hive. You must close this handle when no longer needed by calling ORCloseHive.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORCreateHive(ref System.IntPtr phkResult);

        /// <summary>
        /// This API closes a hive handle and frees the resources associated with it.
        /// </summary>
        /// <param name="Handle">A handle to the hive that is to be closed.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORCloseHive(System.IntPtr Handle);

        /// <summary>
        /// This API saves a hive to disk.
        /// </summary>
        /// <param name="Handle">A handle to the hive to be saved. This handle was returned by ORCreateHive.</param>
        /// <param name="lpHivePath">The path of the hive that the function opens.</param>
        /// <param name="dwOsMajorVersion">The hive's major version number that is stored in the hive signature.</param>
        /// <param name="dwOsMinorVersion">The hive's minor version number that is stored in the hive signature.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORSaveHive(System.IntPtr Handle, string lpHivePath, uint dwOsMajorVersion, uint dwOsMinorVersion);

        /// <summary>
        /// This API opens the specified key.
        /// </summary>
        /// <param name="Handle">A handle to an open key.</param>
        /// <param name="lpSubKeyName">The name of the subkey within the path. If this parameter is empty string or null, an additional reference is added to Handle and Handle is returned.</param>
        /// <param name="phkResult">A pointer to an ORHKEY variable that receives the handle to the opened key. You must close this handle when no longer needed by calling ORCloseKey.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint OROpenKey(System.IntPtr Handle, string lpSubKeyName, out System.IntPtr phkResult);

        /// <summary>
        /// This API closes the handle of an open key and frees any resources associated with it.
        /// </summary>
        /// <param name="Handle">A handle to the key to be closed.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORCloseKey(System.IntPtr Handle);

        /// <summary>
        /// This API creates the specified key. To open an existing key, call OROpenKey.
        /// </summary>
        /// <param name="Handle">A handle to a key that is an ancestor of the key that this function creates.</param>
        /// <param name="lpSubKey">The name of a subkey that this function opens or creates.</param>
        /// <param name="lpClass">The user-defined class type of this key.</param>
        /// <param name="dwOptions">
        /// One of the following operating system version-specific values.
        /// Windows XP/2000/NT/9x/Me: This parameter is ignored.
        /// </param>
        /// <param name="pSecurityDescriptor">A pointer to a security structure that specifies the security property of the key.</param>
        /// <param name="phkResult">A pointer to an ORHKEY variable that receives a handle to the opened or created key.</param>
        /// <param name="pdwDisposition">
        /// Windows XP/2000/NT/9x/Me: This parameter is ignored.
        /// </param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORCreateKey(System.IntPtr Handle, string lpSubKey, string lpClass, uint dwOptions, System.IntPtr pSecurityDescriptor, out System.IntPtr phkResult, out uint pdwDisposition);

        /// <summary>
        /// This API deletes a subkey and its values.
        /// </summary>
        /// <param name="Handle">A handle to an open key. The handle is created either directly or indirectly from the hive handle that is returned from ORCreateHive or OROpenHive.</param>
        /// <param name="lpSubKey">The name of the key to be deleted. Key names are not case-sensitive.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORDeleteKey(System.IntPtr Handle, string lpSubKey);

        /// <summary>
        /// This API retrieves information about a key. 
        /// </summary>
        /// <param name="Handle">A handle to the open key.</param>
        /// <param name="lpClass">The user-defined class type of the key. This must be specified if lpcClass is nonzero. To determine the maximum length of the key's class type string, use the lpcMaxClassLen parameter. This parameter can be NULL.</param>
        /// <param name="lpcClass">A pointer to a variable that specifies the size of the buffer pointed to by the lpClass parameter, in characters. The count returned does not include the terminating NULL character. If lpcClass is <see langword="null"/>, this function will return E_INVALIDARG.</param>
        /// <param name="lpcSubKeys">A pointer to a variable that receives the number of subkeys that are contained by the specified key. This parameter can be NULL.</param>
        /// <param name="lpcMaxSubKeyLen">The length of the key's subkey with the longest name, in Unicode characters, not including the terminating NULL character. The size does not include the terminating NULL character. This parameter can be NULL.</param>
        /// <param name="lpcMaxClassLen">The length of the longest user-defined class type string for the key's subkeys, in Unicode characters. The size does not include the terminating NULL character. This parameter can be NULL.</param>
        /// <param name="lpcValues">A pointer to a variable that receives the number of values that are associated with the key. This parameter can be NULL.</param>
        /// <param name="lpcMaxValueNameLen">A pointer to a variable that receives the length of the key's longest value name, in Unicode characters. The size does not include the terminating NULL character. This parameter can be NULL.</param>
        /// <param name="lpcMaxValueLen">A pointer to a variable that receives the length of the longest data component among the key's values, in bytes. This parameter can be NULL.</param>
        /// <param name="lpcbSecurityDescriptor">A pointer to a variable that receives the size of the key's security descriptor, in bytes. This parameter can be NULL.</param>
        /// <param name="lpftLastWriteTime">A pointer to a FILETIME structure that receives the last-write time. The last-write time is the time that the key or any of its values have changed from the internal hive timestamp of the last session. This parameter can be NULL.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORQueryInfoKey(System.IntPtr Handle, System.Text.StringBuilder lpClass, ref uint lpcClass, ref uint lpcSubKeys, ref uint lpcMaxSubKeyLen, ref uint lpcMaxClassLen, ref uint lpcValues, ref uint lpcMaxValueNameLen, ref uint lpcMaxValueLen, ref uint lpcbSecurityDescriptor, ref System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);

        /// <summary>
        /// This API enumerates the subkeys of the specified open key. The function retrieves information about one subkey each time it is called.
        /// </summary>
        /// <param name="Handle">A handle to an open or predefined key.</param>
        /// <param name="dwIndex">The index of the subkey to retrieve. This parameter should be zero for the first call to the function and then incremented for subsequent calls.</param>
        /// <param name="lpName">A pointer to a buffer that receives the name of the subkey.</param>
        /// <param name="lpcName">A pointer to a variable that specifies the size of the lpName buffer, in characters.</param>
        /// <param name="lpClass">A pointer to a buffer that receives the user-defined class type of the subkey. This parameter can be null.</param>
        /// <param name="lpcClass">A pointer to a variable that specifies the size of the lpClass buffer, in characters.</param>
        /// <param name="lpftLastWriteTime">The time that the specified subkey was last added or changed. The time that the subkey is changed includes the time that any value of that subkey is changed.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint OREnumKey(System.IntPtr Handle, uint dwIndex, System.Text.StringBuilder lpName, ref uint lpcName, System.Text.StringBuilder lpClass, ref uint lpcClass, ref System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);

        /// <summary>
        /// This API provides read access to the security descriptor that is associated with the given key for which the current user possesses the sufficient permission. If the buffer passed in is not big enough for the security descriptor, this function fails with E_INSUFFICIENT_BUFFER. The required buffer size will be stored in lpcbSecurityDescriptor.
        /// </summary>
        /// <param name="Handle">A handle to the registry key hive or subkey for which the current user has READ_CONTROL permissions.</param>
        /// <param name="SecurityInformation">The kind of information to return. This parameter must be a valid SECURITY_INFORMATION value. Do not attempt to pass the SACL_SECURITY_INFORMATION value here, even in privileged contexts. Passing the pointer to DACL in the pSecurityDescriptor parameter means you have requested the DACL_SECURITY_INFORMATION bit. The same rules applies for the other access types.</param>
        /// <param name="pSecurityDescriptor">On output: A pointer that receives the requested security information. If this pointer is NULL, ORGetKeySecurity returns the size of the security descriptor in the lpcbSecurityDescriptor parameter.</param>
        /// <param name="lpcbSecurityDescriptor">An input buffer that contains the size of the security buffer.On output: If the buffer was not big enough for the security descriptor, this function fails with E_INSUFFICIENT_BUFFER and the required buffer size is stored in lpcbSecurityDescriptor.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORGetKeySecurity(System.IntPtr Handle, System.IntPtr SecurityInformation, System.IntPtr pSecurityDescriptor, ref uint lpcbSecurityDescriptor);

        /// <summary>
        /// This API set the security of a key.
        /// </summary>
        /// <param name="Handle">A handle to a key hive that can be passed in by hand for testing. This hive handle would have been returned by ORCreateHive or OROpenHive.</param>
        /// <param name="SecurityInformation">The type of information to return. This parameter must be a valid SECURITY_INFORMATION value and we do not allow setting SACLs using this API.</param>
        /// <param name="pSecurityDescriptor">On output: A pointer that receives the requested security information. If this pointer is NULL, ORGetKeySecurity returns the size of the security descriptor in the lpcbSecurityDescriptor parameter.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORSetKeySecurity(System.IntPtr Handle, System.IntPtr SecurityInformation, System.IntPtr pSecurityDescriptor);

        /// <summary>
        /// This API retrieves the virtual state flags for a given registry tree.
        /// </summary>
        /// <param name="Handle">
        /// A handle to the registry root (hive or a key under a hive) for which the query is to happen.
        /// </param>
        /// <param name="pdwFlags">
        /// An out parameter that receives a state flag value, which represents the state of virtualization for the root of the tree. State flags are not propagated to child nodes in the tree.
        /// </param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORGetVirtualFlags(System.IntPtr Handle, ref uint pdwFlags);

        /// <summary>
        /// This API allows a virtualization flag to be set or cleared for a registry key, subkey, or hive, thereby changing the virtualization mode for the target subtree.
        /// </summary>
        /// <param name="Handle">
        /// A handle to the registry root (hive or a key under a hive) for which the virtualization is needed.
        /// </param>
        /// <param name="dwFlags">
        /// A flag value, which sets the new virtualization state for the registry tree. The only allowed value is REG_OPTION_VOLATILE. The Offreg Virtual Registry API does not support setting any other flags such as ORS_VIRTUAL_TARGET, so passing such flags are treated as invalid parameters. The expected behavior when this API is successful is for future reads and writes to be added to an in-memory layer, without a corresponding update to this hive until ORSaveHive is called. However, with Offreg Virtual Registry the virtual cells are flushed to the hive without calling ORSaveHive, and ORSaveHive only updates the hive timestamp.
        /// </param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORSetVirtualFlags(System.IntPtr Handle, uint dwFlags);

        /// <summary>
        /// This API removes a named value from the specified registry key.
        /// </summary>
        /// <param name="Handle">
        /// A handle to an open key. The handle is created either directly or indirectly from the hive handle that is returned from the calls to ORCreateHive or OROpenHive.
        /// </param>
        /// <param name="lpValueName">
        /// The fully-qualified name of the value to remove. If the string is empty, the (Default) value is removed.
        /// </param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORDeleteValue(System.IntPtr Handle, string lpValueName);

        /// <summary>
        /// This API retrieves the type and data for a specified value name associated with an open key. Supports querying subkey values.
        /// </summary>
        /// <param name="Handle">A handle to an open or predefined key.</param>
        /// <param name="lpSubKey">The name of the subkey relative to Handle from which data is retrieved. This string is both case-sensitive and path-sensitive. For example, Baz\\Bat, with no leading or trailing backslashes, is a valid subkey name. This parameter must be specified.</param>
        /// <param name="lpValue">The name of the value to be queried.</param>
        /// <param name="pdwType">A pointer to variable that receives a code indicating the type of data stored in the specified value. This parameter can be NULL if the type code is not required.</param>
        /// <param name="pvData">A pointer to a buffer that receives the value's data. This parameter may be NULL if the value's data is not required. The buffer must be aligned on a 4-byte boundary.</param>
        /// <param name="pcbData">A pointer to a variable that specifies the size of the buffer pointed to by the pvData parameter, in bytes. If the data has the REG_SZ, REG_MULTI_SZ or REG_EXPAND_SZ type, this size includes any terminating null character or characters unless the data was stored without them. The buffer size is required even if pvData is NULL.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORGetValue(System.IntPtr Handle, string lpSubKey, string lpValue, ref uint pdwType, System.IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// This API sets the data and type of a specified value under a registry key. Setting an existing value to the same data and type has no effect and completes successfully. 
        /// </summary>
        /// <param name="Handle">A handle to an open or predefined key. The key must have been opened with KEY_SET_VALUE access.</param>
        /// <param name="lpValueName">The path to the value to be set.</param>
        /// <param name="dwType">The type of the value to be set. This is optional for updates.</param>
        /// <param name="lpData">The actual value to be set. When type is unspecified or string, include the terminating NULL in length. The input buffer is defined as a pointer to a UTF-16LE buffer even for one-byte encodings.</param>
        /// <param name="cbData">The length of the buffer, including all terminating NULLs, in bytes. Not allowed to exceed 1MB.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint ORSetValue(System.IntPtr Handle, string lpValueName, uint dwType, byte[] lpData, uint cbData);

        /// <summary>
        /// This API enumerates the values for the specified open key. The function copies one indexed value name and data block for the key each time it is called.
        /// </summary>
        /// <param name="Handle">An open key. The handle is created either directly or indirectly from the hive handle that is returned from ORCreateHive or OROpenHive. The handle can be a leaf key.</param>
        /// <param name="dwIndex">The index of the value to be returned. This value is zero-based, representing the first value being indexed as 0.</param>
        /// <param name="lpValueName">A pointer to a buffer that receives the name of the value as a null-terminated string.</param>
        /// <param name="lpcValueName">A pointer to a variable that specifies the size of the buffer pointed to by the lpValueName parameter, in characters. The count returned does not include the terminating null character.</param>
        /// <param name="lpType">A pointer to a variable that receives a code indicating the type of data stored in the specified value. This parameter can be null if the type code is not required.</param>
        /// <param name="lpData">A pointer to a buffer that receives the data for the value entry. This parameter can be null if the data is not required.</param>
        /// <param name="lpcbData">A pointer to a variable that specifies the size of the buffer pointed to by the lpData parameter, in bytes. This parameter must not be null if lpData is non-null. On success, the variable pointed to by lpcbData is set to the number of bytes actually copied to lpData.</param>
        /// <returns>
        /// Zero if the function is successful; otherwise, a non-zero value is returned.
        /// </returns>
        [DllImport("offreg.dll", CharSet = CharSet.Unicode)]
        public static extern uint OREnumValue(System.IntPtr Handle, uint dwIndex, System.Text.StringBuilder lpValueName, ref uint lpcValueName, ref uint lpType, byte[] lpData, ref uint lpcbData);
    }

    /// <summary>
    /// Enum for registry options
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags", Justification = "It's ok for now")]
    public enum RegOption
    {
        /// <summary>
        /// Creates a nonvolatile (disk-based) key. 
        /// This is the default if dwOptions is not specified. 
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "NonVolatile", Justification = "It's ok")]
        NonVolatile = 0,

        /// <summary>
        /// Creates a volatile key. 
        /// The information is stored in memory and is not preserved when the corresponding registry hive is unloaded.
        /// For HKEY_LOCAL_MACHINE, this occurs only when the system initiates a full shut down.
        /// For registry keys loaded by the RegLoadKey function, this occurs when the corresponding RegUnLoadKey
        /// is performed. Windows Vista: This option is ignored, and the key is created as nonvolatile.
        /// </summary>
        Volatile = 0x1,

        /// <summary>
        /// This key is a symbolic link.
        /// The target path is assigned to the L"SymbolicLinkValue" value. 
        /// The target path must be an absolute registry path. 
        /// Windows 2000 and Windows XP/2000/NT/9x/Me: This option is not supported. 
        /// </summary>
        CreateLink = 0x2,

        /// <summary>
        /// Restoring the file to the hive.
        /// This causes the file being restored (that is, which is being passed
        /// to RegLoadKey) to be analyzed for discrepancies such as subkeys inappropriately
        /// appearing at the Classes root level.
        /// </summary>
        BackupRestore = 0x4,

        /// <summary>
        /// Open symbolic link.
        /// </summary>
        OpenLink = 0x8
    }

    /// <summary>
    /// RegOpenKeyEx samDesired options
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags", Justification = "It's ok")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "It's ok")]
    [Flags]
    public enum RegSam
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Required to query the values of a registry key.
        /// </summary>
        QueryValue = 0x0001,

        /// <summary>
        /// Required to create, delete, or set a registry value.
        /// </summary>
        SetValue = 0x0002,

        /// <summary>
        /// Required to create a subkey of a registry key.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "SubKey", Justification = "it's ok")]
        CreateSubKey = 0x0004,

        /// <summary>
        /// Required to enumerate the subkeys of a registry key.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "SubKeys", Justification = "it's ok")]
        EnumerateSubKeys = 0x0008,

        /// <summary>
        /// Required to request change notifications for a registry key or for subkeys of a registry key.
        /// </summary>
        Notify = 0x0010,

        /// <summary>
        /// Required to create a symbolic link to a registry key.
        /// </summary>
        CreateLink = 0x0020,

        /// <summary>
        /// Indicates that an application on 64-bit Windows should operate on the 32-bit registry view.
        /// For more information, see Accessing an Alternate Registry View.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "WOW", Justification = "it's ok")]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "it's ok")]
        WOW64_32Key = 0x0200,

        /// <summary>
        /// Indicates that an application on 64-bit Windows should operate on the 64-bit registry view.
        /// For more information, see Accessing an Alternate Registry View.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "WOW", Justification = "it's ok")]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "it's ok")]
        WOW64_64Key = 0x0100,

        /// <summary>
        /// Combines the KEY_WOW64_32KEY and KEY_WOW64_64KEY values.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "WOW", Justification = "it's ok")]
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "it's ok")]
        WOW64_Res = 0x0300,

        /// <summary>
        /// Required to read the registry key
        /// </summary>
        Read = 131097, // STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY

        /// <summary>
        /// Required to create, delete, or update subkeys of a registry key, or to change the value of a registry key.
        /// </summary>
        Write = 131078, // STANDARD_RIGHTS_WRITE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY

        /// <summary>
        /// Required to execute a script associated with the registry key.
        /// </summary>
        Execute = 131097, // KEY_READ

        /// <summary>
        /// Combines the STANDARD_RIGHTS_REQUIRED, KEY_QUERY_VALUE, KEY_SET_VALUE, KEY_CREATE_SUB_KEY, KEY_ENUMERATE_SUB_KEYS, KEY_NOTIFY, and KEY_CREATE_LINK access rights.
        /// </summary>
        AllAccess = 983103 // STANDARD_RIGHTS_REQUIRED | KEY_QUERY_VALUE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY | KEY_CREATE_LINK
    }

    /// <summary>
    /// Enum to describe the result of a registry operation, if it was successful.
    /// </summary>
    public enum RegResult
    {
        /// <summary>
        /// The operation wasn't successful or the subkey wasn't created.
        /// </summary>
        None = 0,

        /// <summary>
        /// The key did not exist and was created.
        /// </summary>
        CreatedNewKey = 0x00000001,

        /// <summary>
        /// The key existed and was simply opened without being changed.
        /// </summary>
        OpenedExistingKey = 0x00000002,
    }
}
