using System;
using System.ComponentModel;

namespace Replay.Common.Contracts.Utilities
{
    /// <summary>
    /// Enum look-ups for values read from outside (WMI numbers and names).
    /// </summary>
    public static class EnumExtension
    {
        /// <summary>
        /// Whether the number names a member of TEnum; a number of another integer type than the
        /// enum's is compared by value.
        /// </summary>
        public static bool IsEnumDefined<TEnum>(this object value) where TEnum : struct
        {
            var underlyingType = Enum.GetUnderlyingType(typeof(TEnum));
            return Enum.IsDefined(typeof(TEnum), Convert.ChangeType(value, underlyingType, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value named by the enum's [DefaultValue] attribute, or default(TEnum) without one.
        /// </summary>
        public static TEnum GetDefaultValue<TEnum>() where TEnum : struct
        {
            var attributes = typeof(TEnum).GetCustomAttributes(typeof(DefaultValueAttribute), false);
            return attributes.Length > 0 ? (TEnum)((DefaultValueAttribute)attributes[0]).Value : default(TEnum);
        }

        /// <summary>
        /// The member whose name equals the text with its spaces removed, ignoring case (e.g.
        /// "Start Pending" gives StartPending); the default value when none does.
        /// </summary>
        public static TEnum GetEnumName<TEnum>(this Type enumType, string name) where TEnum : struct
        {
            TEnum result;
            if (name != null && Enum.TryParse(name.Replace(" ", string.Empty), true, out result) && Enum.IsDefined(enumType, result))
            {
                return result;
            }

            return GetDefaultValue<TEnum>();
        }

        /// <summary>
        /// The text of the member's [Description] attribute, or the member's name without one.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? new object[0] : field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : value.ToString();
        }
    }
}
