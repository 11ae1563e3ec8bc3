/*
 * Extension helpers over System.Management objects. They provide two ways to call a WMI method,
 * property reads that log and return a default instead of throwing, conversions of integer
 * properties to enum values, a parent-path check and a shorter GetRelated call. The safe readers
 * share one static logger and catch every exception from the lookup, the conversion or the cast.
 * As a result, an unknown property name or a type mismatch yields default(T), the enum default, or
 * an empty array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Utilities;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi
{
    public static class ManagementObjectExtension
    {
        /// <summary>
        /// Shared by every method in this class; GetSafeValueOrDefault logs at trace level and the
        /// enum readers log at debug level.
        /// </summary>
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public static object Invoke(
            this ManagementObject obj,
            string methodName,
            IDictionary<string, object> invokeParameters)
        {
            if (obj == null)
                return null;

            ManagementBaseObject outParams = null;
            try
            {
                // The parameter object from GetMethodParameters is filled by name from the
                // dictionary, so a key that is not a parameter of the method fails in the indexer.
                // The finally block then disposes this object on both success and failure.
                outParams = obj.GetMethodParameters(methodName);
                foreach (var pm in invokeParameters)
                {
                    outParams[pm.Key] = pm.Value;
                }

                // Only the ReturnValue property of the result is returned, and any other output
                // values of the method are dropped.
                return obj.InvokeMethod(methodName, outParams, null)["ReturnValue"];
            }
            finally
            {
                if (outParams != null)
                {
                    outParams.Dispose();
                }
            }
        }

        
        /// <summary>
        /// Passes the arguments positionally, in the method's parameter order, and returns whatever
        /// InvokeMethod returns; a null object yields null without any call.
        /// </summary>
        public static object Invoke(this ManagementObject obj, string methodName, params object[] invokeParameters)
        {
            return obj != null ? obj.InvokeMethod(methodName, invokeParameters) : null;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must be without throw")]
        public static T GetSafeValueOrDefault<T>(this ManagementBaseObject obj, string propName)
        {
            try
            {
                // This is a direct cast with no conversion. A UInt32 property read as int throws
                // InvalidCastException, and a null value read as a value type throws as well; a
                // missing property name throws from the indexer. All of these end in the catch and
                // return default(T).
                return (T)obj[propName];
            }
            catch (Exception e)
            {
                _logger.TraceException(e, "Failed to convert '{0}'", propName);
                return default(T);
            }
        }

        public static string ToStringSafe(this ManagementBaseObject obj, string propName)
        {
            // Returns null both for a null property value and, after logging, for a value that is
            // not a string.
            return GetSafeValueOrDefault<string>(obj, propName);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must be without throw")]
        public static TEnum GetEnumSafeValueOrDefaultForInteger<TEnum>(this ManagementBaseObject obj, string propName) where TEnum: struct
        {
            try
            {
                // Convert.ToInt32 accepts any convertible numeric or string value and turns null
                // into 0 without throwing, so a missing value becomes 0 and is returned only if
                // IsEnumDefined accepts it.
                var resValue = Convert.ToInt32(obj[propName], CultureInfo.InvariantCulture);
                if (resValue.IsEnumDefined<TEnum>())
                {
                    // Unboxing a boxed int to TEnum works only when the enum's underlying type is
                    // int; for any other underlying type it throws, and the default below is
                    // returned.
                    return (TEnum)(object)resValue;
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to convert '{0}'", propName);
            }
            
            return EnumExtension.GetDefaultValue<TEnum>();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ushort", Justification = "Type name")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must be without throw")]
        public static TEnum GetEnumSafeValueOrDefaultForUshort<TEnum>(this ManagementBaseObject obj, string propName) where TEnum : struct
        {
            try
            {
                // Works like the Int32 version but converts to UInt16. Values outside 0 to 65535,
                // such as -1 or 70000, make Convert throw OverflowException and lead to the
                // default, and the unboxing below needs an enum whose underlying type is ushort.
                var resValue = Convert.ToUInt16(obj[propName], CultureInfo.InvariantCulture);
                if (resValue.IsEnumDefined<TEnum>())
                {
                    return (TEnum)(object)resValue;
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to convert '{0}'", propName);
            }

            return EnumExtension.GetDefaultValue<TEnum>();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ushort", Justification = "Type name")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must be without throw")]
        public static TEnum[] GetEnumSafeValueOrDefaultForUshortArray<TEnum>(this ManagementBaseObject obj, string propName) where TEnum : struct
        {
            try
            {
                var value = obj[propName];
                // A null property value throws here on GetType, and that failure is logged and
                // ends in the empty result.
                if (value.GetType().IsArray)
                { // list
                    if (value.GetType().GetElementType() == typeof(UInt16))
                    { // ushort
                        // Keeps only the UInt16 elements that IsEnumDefined accepts, so [1, 99]
                        // gives a single element when 99 is rejected. An array of any other
                        // element type falls through to the empty result without any logging.
                        return (value as UInt16[]).Where(x => x.IsEnumDefined<TEnum>()).Select(x => (TEnum)(object)x).ToArray();
                    }
                }
                else
                {
                    // A scalar value is converted to UInt16 and, if accepted, returned as a
                    // one-element array.
                    value = Convert.ToUInt16(obj[propName], CultureInfo.InvariantCulture);
                    if (((UInt16)value).IsEnumDefined<TEnum>())
                    {
                        return new TEnum[] { (TEnum)value };
                    }
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to convert '{0}'", propName);
            }

            // Empty and never null: this covers unaccepted values, non-UInt16 arrays and every
            // failure.
            return new TEnum[] { };
        }

        public static bool IsParentOf(this ManagementObject parent, ManagementBaseObject child)
        {
            // Compares the text of the child's Parent property with the parent's full WMI path,
            // ignoring case, so the match depends on both sides using the same path form.
            return string.Equals(child["Parent"].ToString(), parent.Path.Path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The objects of class relatedClass associated with obj through relationshipClass (either
        /// may be null: any).
        /// </summary>
        public static ManagementObjectCollection GetRelated(this ManagementObject obj, string relatedClass, string relationshipClass)
        {
            // Passes null for the qualifier, role and options arguments and false for
            // classDefinitionsOnly, so the call returns related instances rather than class
            // definitions.
            return obj.GetRelated(relatedClass, relationshipClass, null, null, null, null, false, null);
        }
    }
}
