/*
 * Writes an object graph as registry values and subkeys into an offline hive file through the OR*
 * native functions, then saves the hive to a sibling "_new" file and swaps it in over the
 * original. WriteObjectInternal opens the hive and the target key, creating the key if it is
 * absent, and passes the object to WriteObjectData. WriteObjectData picks a storage form from the
 * runtime type: scalars become single values, while lists and other classes become subkeys filled
 * recursively. Every key and hive handle is closed in a finally block, and close results are only
 * logged. The constructor's version numbers are used only when the hive is saved.
 */
namespace Replay.Common.Implementation.OfflineRegistry
{
   using System;
   using System.Collections;
   using System.ComponentModel;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using System.Reflection;
   using System.Runtime.InteropServices;
   using System.Runtime.Serialization;
   using System.Text;
   using System.Xml;

   using global::Replay.Common.Contracts.OfflineRegistry;
   using global::Replay.Logging;
   using global::Replay.Localization.Base.Contracts;

   public class OfflineRegistryWriter : IOfflineRegistryWriter
   {
      /// <summary>
      /// Native status codes: 2 marks a missing key when opening, and 259 ends subkey enumeration
      /// in DeleteKey.
      /// </summary>
      private const int ErrorSuccess = 0;
      private const int ErrorFileNotFound = 2;
      private const int ErrorNoMoreItems = 259;
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
      /// <summary>
      /// Passed unchanged to ORSaveHive as the target OS version of the saved hive file.
      /// </summary>
      private readonly uint _majorSystemVersion;
      private readonly uint _minorSystemVersion;

      public OfflineRegistryWriter(uint majorSystemVersion, uint minorSystemVersion)
      {
         this._majorSystemVersion = majorSystemVersion;
         this._minorSystemVersion = minorSystemVersion;
      }

      /// <summary>
      /// Only Win32Exception is wrapped, in an InvalidOperationException whose localized message
      /// carries the native code; FileNotFoundException and other failures propagate unchanged.
      /// </summary>
      public void WriteObject(string hiveFilePath, string registryKeyPath, string objectName, object instance)
      {
         try
         {
            this.WriteObjectInternal(hiveFilePath, registryKeyPath, objectName, instance);
         }
         catch (Win32Exception ex)
         {
            throw new InvalidOperationException(
               SafeFormatter.Format(OfflineRegistryLocalization.Culture, 
                                    OfflineRegistryLocalization.OfflineRegistryLibraryCallHasFailedWithWinErrorCode,
                                    ex.NativeErrorCode), 
               ex);
         }
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "OROpenHive", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "OROpenKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORSaveHive", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCloseHive", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCloseKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCreateKey", Justification = "This is function name")]
      private void WriteObjectInternal(string hiveFilePath, string registryKeyPath, string objectName, object instance)
      {
         // Checked before the native open so that a missing hive gives a FileNotFoundException
         // naming the path instead of a native error code.
         if (!File.Exists(hiveFilePath))
            throw new FileNotFoundException(OfflineRegistryLocalization.RegistryHiveFileHasNotBeenFound, hiveFilePath);

         IntPtr registryHive;
         // The try that closes the hive starts only after this succeeds, so a failed open never
         // reaches ORCloseHive.
         uint result = NativeMethods.OROpenHive(hiveFilePath, out registryHive);
         if (result != ErrorSuccess)
            throw new Win32Exception((int)result, "OROpenHive failed");

         try
         {
            IntPtr baseKey;
            result = NativeMethods.OROpenKey(registryHive, registryKeyPath, out baseKey);
            if (result != ErrorSuccess)
            {
               // If the registry key doesn't exists then create it
               if (result == ErrorFileNotFound)
               {
                  uint disposition;
                  // Creates the key with no class, no options and no security descriptor; the
                  // disposition is not used.
                  result = NativeMethods.ORCreateKey(registryHive, registryKeyPath, null, 0, IntPtr.Zero, out baseKey, out disposition);
                  if (result != ErrorSuccess)
                     throw new Win32Exception((int)result, "ORCreateKey failed");
               }
               else
                  throw new Win32Exception((int)result, "OROpenKey failed");
            }
            try
            {
               // Values go into the hive that is open in memory; the file on disk is unchanged
               // until the save and the replace below.
               WriteObjectData(baseKey, objectName, instance);

               // For example, the hive "C:\hives\SOFTWARE" is saved as "C:\hives\SOFTWARE_new".
               string tempHiveFile = hiveFilePath + "_new";
               result = NativeMethods.ORSaveHive(registryHive, tempHiveFile, this._majorSystemVersion, this._minorSystemVersion);

               if (result != ErrorSuccess)
                  throw new Win32Exception((int)result, "ORSaveHive failed");

               // Replace the original file
               File.Replace(tempHiveFile, hiveFilePath, null);
            }
            finally
            {
               // The result is logged rather than thrown, so an exception already leaving the try
               // block is not replaced by a close failure.
               result = NativeMethods.ORCloseKey(baseKey);
               _logger.Debug("ORCloseKey performed with code '{0}'", result);
            }
         }
         finally
         {
            result = NativeMethods.ORCloseHive(registryHive);
            _logger.Debug("ORCloseHive performed with code '{0}'", result);
         }
      }

      [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "Ok")]
      private static void WriteObjectData(IntPtr parentKeyHandle, string objectName, object instance)
      {
         // A null DataMember property or list element writes no value.
         if (instance == null)
            return;
         Type instanceType = instance.GetType();
         if (instanceType.IsArray)
         {
            _logger.Debug("Write array to registry");
            Type arrayType = instanceType.GetElementType();
            if (arrayType == typeof(byte))
            {
               // Logs the bytes as hex; for example, { 1, 255 } becomes "01,FF".
               _logger.Debug("Write {0} key with value {{ {1} }} to registry", objectName, string.Join(",", ((byte[])instance).Select(x => x.ToString("X2", CultureInfo.InvariantCulture))));                  
               WriteData((byte[])instance, parentKeyHandle, objectName, 3 /* REG_BINARY */);
            }
         }
         else if (instanceType.IsEnum)
         {
            // An enum whose value is outside the Int32 range makes Convert.ToInt32 throw
            // OverflowException.
            var enumValue = Convert.ToInt32(instance, CultureInfo.InvariantCulture);
            WriteInt(parentKeyHandle, objectName, enumValue);         
         }
         else if (instanceType.IsPrimitive)
         {
            // bool is stored as DWORD 1 or 0. uint and ulong are reinterpreted bit for bit, so
            // uint 4294967295 becomes -1 and is stored as DWORD FFFFFFFF. Smaller integer types
            // are widened to a DWORD. Any remaining primitives, such as double or char, fall to
            // ToString and are stored as text.
            if (instanceType == typeof(bool))
               WriteInt(parentKeyHandle, objectName, (bool)instance ? 1 : 0);
            else if (instanceType == typeof(uint))
               WriteInt(parentKeyHandle, objectName, unchecked((int)(uint)instance));
            else if (instanceType == typeof(ulong))
               WriteLong(parentKeyHandle, objectName, unchecked((long)(ulong)instance));
            else if (instanceType == typeof(int) || instanceType == typeof(byte) || instanceType == typeof(short) || instanceType == typeof(ushort))
               WriteInt(parentKeyHandle, objectName, Convert.ToInt32(instance, CultureInfo.InvariantCulture));
            else if (instanceType == typeof(long))
               WriteLong(parentKeyHandle, objectName, Convert.ToInt64(instance, CultureInfo.InvariantCulture));
            else 
               WriteString(parentKeyHandle, objectName, instance.ToString());               
         }
         else if (instanceType == typeof(Uri) || instanceType == typeof(TimeSpan) || instanceType == typeof(Guid) || instanceType == typeof(DateTime) || instanceType == typeof(string))
         {
            string str;
            // Round-trip XML format keeps the DateTime kind, so a UTC value ends in "Z" and a
            // local value carries its offset. Uri, TimeSpan, Guid and string use their own
            // ToString.
            if (instanceType == typeof(DateTime))
               str = XmlConvert.ToString((DateTime)instance, XmlDateTimeSerializationMode.RoundtripKind);
            else
               str = instance.ToString();

            WriteString(parentKeyHandle, objectName, str);
         }
         else if (instanceType.IsClass)
         {
            // Lists are written element by element; any other class becomes a key holding its
            // DataMember properties.
            var list = instance as IList;
            if (list != null)
               WriteList(parentKeyHandle, objectName, list);
            else
               WriteComplexObject(parentKeyHandle, objectName, instance);
         }
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORDeleteKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCreateKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCloseKey", Justification = "This is function name")]
      private static void WriteComplexObject(IntPtr parentKeyHandle, string objectName, object instance)
      {
         Type instanceType = instance.GetType();
         IntPtr keyHandle = IntPtr.Zero;

         try
         {
            uint disposition;
            uint result = NativeMethods.OROpenKey(parentKeyHandle, objectName, out keyHandle);
            if (result == ErrorSuccess)
            {
               // DeleteKey closes this handle itself, and keyHandle is then overwritten by the
               // create call below.
               DeleteKey(keyHandle);
            }

            result = NativeMethods.ORCreateKey(parentKeyHandle, objectName, null, 0, IntPtr.Zero, out keyHandle, out disposition);
            if (result != ErrorSuccess)
               throw new Win32Exception((int)result, "ORCreateKey failed");

            // The empty name sets the key's default value, which here holds the type's full name.
            WriteString(keyHandle, string.Empty, instance.GetType().FullName);

            var properties = instanceType.GetProperties();
            foreach (var propertyInfo in properties)
            {
               // Passing true also finds DataMember attributes that the property inherits;
               // properties without the attribute are skipped.
               var attributes = propertyInfo.GetCustomAttributes(true);
               if (attributes.Any(x => x is DataMemberAttribute))
               {
                  var propertyValue = propertyInfo.GetValue(instance, null);
                  // Recurses with the property name as the value or subkey name, so nested objects
                  // and lists become nested keys.
                  WriteObjectData(keyHandle, propertyInfo.Name, propertyValue);
               }
            }
         }
         finally
         {
            uint result = NativeMethods.ORCloseKey(keyHandle);
            _logger.Debug("ORCloseKey performed with code '{0}'", result);
         }
      }

      /// <summary>
      /// Stored as REG_SZ in UTF-16 with a terminating null character; see StringToByteArray.
      /// </summary>
      private static void WriteString(IntPtr parentKeyHandle, string name, string value)
      {
         var data = StringToByteArray(value);
         WriteData(data, parentKeyHandle, name, 1 /* REG_SZ */);
      }

      private static void WriteInt(IntPtr parentKeyHandle, string name, int value)
      {
         // BitConverter emits 4 bytes in machine byte order; on a little-endian machine, 1 becomes
         // 01 00 00 00, the layout REG_DWORD uses.
         var data = BitConverter.GetBytes(value);
         WriteData(data, parentKeyHandle, name, 4 /* REG_DWORD */);
      }

      private static void WriteLong(IntPtr parentKeyHandle, string name, long value)
      {
         // 8 bytes in machine byte order for REG_QWORD; ulong values arrive here already
         // reinterpreted as long.
         var data = BitConverter.GetBytes(value);
         WriteData(data, parentKeyHandle, name, 11 /* REG_QWORD */); 
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORSetValue", Justification = "This is function name")]
      private static void WriteData(byte[] byteData, IntPtr parentKeyHandle, string name, uint valueType)
      {
         // Sets the value called name under the given key; an empty name sets the default value.
         // The length is the full byte count, including any terminator.
         uint result = NativeMethods.ORSetValue(parentKeyHandle, name, valueType, byteData, (uint)byteData.Length);
         if (result != ErrorSuccess)
            throw new Win32Exception((int)result, "ORSetValue failed");
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCreateKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCloseKey", Justification = "This is function name")]
      private static void WriteList(IntPtr parentKeyHandle, string name, IList list)
      {
         IntPtr keyHandle;
         uint disposition;
         uint result = NativeMethods.ORCreateKey(parentKeyHandle, name, null, 0, IntPtr.Zero, out keyHandle, out disposition);
         if (result != ErrorSuccess)
            throw new Win32Exception((int)result, "ORCreateKey failed");

         WriteString(keyHandle, string.Empty, list.GetType().FullName);
         try
         {
            for (var i = 0; i < list.Count; i++)
            {
               var value = list[i];
               WriteObjectData(keyHandle, i.ToString(CultureInfo.InvariantCulture), value);
            }
         }
         finally
         {
             result = NativeMethods.ORCloseKey(keyHandle);
             _logger.Debug("ORCloseKey performed with code '{0}'", result);
         }
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "OROpenKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "OREnumKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORDeleteKey", Justification = "This is function name")]
      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ORCloseKey", Justification = "This is function name")]
      private static void DeleteKey(IntPtr keyHandle)
      {
         uint result;
         try
         {
            // Delete all subkeys 
            do
            {
               // dwIndex is recreated as 0 on every pass, so each pass enumerates the first
               // remaining subkey. The recursive delete removes that subkey, so the next pass
               // finds the following one. For children A and B: index 0 gives A, which is deleted;
               // index 0 then gives B, which is deleted; index 0 then returns 259 and the loop
               // ends.
               var subKeyBuffer = new StringBuilder(1024);
               // In, this is the buffer capacity of 1024 characters; out, it is the length of the
               // name returned.
               uint cchName = (uint)subKeyBuffer.Capacity;
               uint dwIndex = 0;
               uint cchClass = 0;
               var pftLastWritten = new System.Runtime.InteropServices.ComTypes.FILETIME();
               result = NativeMethods.OREnumKey(keyHandle, dwIndex++, subKeyBuffer, ref cchName, null, ref cchClass, ref pftLastWritten);

               if (result != ErrorSuccess && result != ErrorNoMoreItems)
                  throw new Win32Exception((int)result, "OREnumKey failed");

               if (result == ErrorSuccess)
               {
                  IntPtr childKeyHandle;
                  result = NativeMethods.OROpenKey(keyHandle, subKeyBuffer.ToString(), out childKeyHandle);
                  if (result != ErrorSuccess)
                     throw new Win32Exception((int)result, "OROpenKey failed");
                  // recursive
                  DeleteKey(childKeyHandle);
               }
            }
            while (result != ErrorNoMoreItems);

            // A null subkey name deletes the key that this handle refers to, which is now empty of
            // subkeys.
            result = NativeMethods.ORDeleteKey(keyHandle, null);
            if (result != ErrorSuccess)
               throw new Win32Exception((int)result, "ORDeleteKey failed");
         }
         finally
         {
            result = NativeMethods.ORCloseKey(keyHandle);
            _logger.Debug("ORCloseKey performed with code '{0}'", result);
         }
      }

      /// <summary>
      /// Encodes the string as UTF-16 little-endian and appends two zero bytes as the terminator.
      /// For example, "ab" becomes 61 00 62 00 00 00, and an empty string becomes just 00 00.
      /// </summary>
      private static byte[] StringToByteArray(string str)
      {
         Encoding ascii = Encoding.Unicode;
         byte[] strArr = ascii.GetBytes(str);
         byte[] result = new byte[strArr.Length + 2];
         strArr.CopyTo(result, 0);
         return result;
      }
   }
 }
